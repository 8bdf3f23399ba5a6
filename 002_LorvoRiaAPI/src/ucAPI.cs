/*
 * Client for a remote user-center service reached over HTTP. Each public method builds an argument
 * string. uc_api_post then adds an agent hash and the Unix time, encodes the whole string with
 * uc_discuz.DiscuzAuthcodeEncode under uc_key, and posts it to index.php. The reply is parsed as
 * an integer code, or, for login, as XML items. All values are URL-encoded in the configured
 * charset, which also encodes the body and decodes the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Collections.Generic;

using LorvoRia.API.Common;

namespace LorvoRia.API
{
    /// <summary>
    /// UCenter 客户端接口
    /// </summary>
    public class ucAPI
    {
        private const string UC_CLIENT_RELEASE = "20110501";
        /// <summary>
        /// Loaded once in the constructor and read by every request this instance makes.
        /// </summary>
        private ucApiConfig _config = null;

        public ucAPI()
        {
            _config = ucApiConfig.GetConfig();
        }

        /// <summary>
        /// 用户注册
        /// </summary>
        /// <returns>大于0:用户id; -1:用户名不合法; -2:包含不允许注册的词语; -3:用户名已经存在; -4:Email格式有误; -5:Email不允许注册; -6:Email已经被注册</returns>
        public int uc_user_register(string username, string password, string email)
        {
            string args = string.Format("username={0}&password={1}&email={2}&questionid=&answer=&regip={3}",
                UrlEncode(username), UrlEncode(password), UrlEncode(email), UrlEncode(RequestUtils.GetIp()));
            return TypeParse.ToInt(uc_api_post("register", args));
        }

        /// <summary>
        /// 检查用户名
        /// </summary>
        /// <returns>1:成功; -1:用户名不合法; -2:包含不允许注册的词语; -3:用户名已经存在</returns>
        public int uc_user_checkname(string username)
        {
            return TypeParse.ToInt(uc_api_post("check_username", "username=" + UrlEncode(username)));
        }

        /// <summary>
        /// 检查Email
        /// </summary>
        /// <returns>1:成功; -4:Email格式有误; -5:Email不允许注册; -6:Email已经被注册</returns>
        public int uc_user_checkemail(string email)
        {
            return TypeParse.ToInt(uc_api_post("check_email", "email=" + UrlEncode(email)));
        }

        /// <summary>
        /// 用户登陆
        /// </summary>
        /// <returns>[0]用户id(-1:用户不存在; -2:密码错误), [1]用户名, [2]密码, [3]Email, [4]; 无返回时为null</returns>
        public string[] uc_user_login(string username, string password)
        {
            string result = uc_api_post("login", string.Format("username={0}&password={1}&isuid=0", UrlEncode(username), UrlEncode(password)));
            // An empty reply, including the one returned after a network failure, gives null
            // instead of an array.
            if (string.IsNullOrEmpty(result)) return null;
            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver stops the parser from fetching any external resources the reply
            // refers to.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(result);
            List<string> items = new List<string>();
            // Only direct item children of the root are read, in document order, so index 0 is the
            // user id.
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("./item"))
            {
                items.Add(node.InnerText);
            }
            return items.ToArray();
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <returns>删除的用户数</returns>
        public int uc_user_delete(int uid)
        {
            // The id is appended as plain digits, so it needs no URL encoding.
            return TypeParse.ToInt(uc_api_post("delete", "uid=" + uid));
        }

        private string UrlEncode(string str)
        {
            return HttpUtility.UrlEncode(str, Charset);
        }

        private Encoding Charset
        {
            // An empty uc_charset means UTF-8. An unknown charset name makes Encoding.GetEncoding
            // throw.
            get { return string.IsNullOrEmpty(_config.uc_charset) ? Encoding.UTF8 : Encoding.GetEncoding(_config.uc_charset); }
        }

        /// <summary>
        /// 向UCenter的index.php提交请求
        /// </summary>
        /// <param name="action">动作</param>
        /// <param name="args">参数</param>
        /// <returns>UCenter返回的文本</returns>
        private string uc_api_post(string action, string args)
        {
            // Outside a web request the agent is null, and it is then hashed as an empty string.
            string agent = HttpContext.Current == null ? null : HttpContext.Current.Request.UserAgent;
            // time is Unix seconds in UTC, unlike the local-time stamps produced in Utils.
            args = string.Format("{0}&agent={1}&time={2}", args, Utils.MD5(agent ?? string.Empty), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The encoded argument string is URL-encoded again for the input field, so its
            // characters survive the form body.
            string post = string.Format("m=user&a={0}&inajax=2&release={1}&input={2}&appid={3}",
                action, UC_CLIENT_RELEASE, UrlEncode(uc_discuz.DiscuzAuthcodeEncode(args, _config.uc_key)), _config.uc_appid);
            byte[] data = Charset.GetBytes(post);

            // Trailing slashes on uc_api are trimmed so that exactly one slash separates the base
            // from index.php.
            Uri uri = new Uri(_config.uc_api.TrimEnd('/') + "/index.php");
            UriBuilder url = new UriBuilder(uri);
            // When uc_ip is set, the connection goes to that address, while the Host header set
            // below still names the configured host.
            if (!string.IsNullOrEmpty(_config.uc_ip)) url.Host = _config.uc_ip;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Uri);
            request.Host = uri.Authority;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            // The timeout is in milliseconds, so 20000 is 20 seconds.
            request.Timeout = 20000;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Charset))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // A WebException, such as a timeout, a refused connection or an HTTP error status,
                // becomes an empty string. Other exceptions propagate.
                return string.Empty;
            }
        }
    }
}
