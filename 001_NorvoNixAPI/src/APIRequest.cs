/*
 * Pushes account changes from this application to every configured partner endpoint as XML posts.
 * The constructor reads the API config once and splits its apiUrls setting on "|" into PostUrls.
 * Each public action fills a fresh copy of the Request.xml template with the user fields, a
 * 16-character MD5 syskey of username plus apiKey and an action name, then hands it to SendPosts.
 * SendPosts walks the URLs in order through SendPost. The error lines collected along the way end
 * up in ReturnMessage, which the caller reads after the call returns.
 */
using System;
using System.Xml;
using NorvoNix.Common;
using LorvoRia.API.Common;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using NorvoNix.Data;
using System.Data.Common;
using System.Data;
using NorvoNix.Core;
using NorvoNix.Model;

namespace NorvoNix.API
{
    /// <summary>
    /// 请求API接口信息
    /// </summary>
    public class APIRequest
    {
        #region 字段
        /// <summary>
        /// Snapshot of the configuration taken in the constructor; the config property itself
        /// reloads the file on every read.
        /// </summary>
        private ApiConfig _config;
        private string[] postUrls;
        private string[] _message;
        /// <summary>
        /// Written into the appid node of every outgoing template by LoadXml, so receivers see the
        /// same id on all requests.
        /// </summary>
        private readonly string appid = "norvonix";
        #endregion

        public APIRequest()
        {

            _config = config;
            postUrls = Utils.GetStringList(_config.apiUrls, "|").ToArray();
        }
        #region 属性
        /// <summary>
        /// 获取API接口配置
        /// </summary>
        public ApiConfig config
        {
            get { return ApiConfig.GetConfig(); }
        }

        /// <summary>
        /// 获取需提交的API接口地址
        /// </summary>
        public string[] PostUrls
        {
            get { return postUrls; }
        }
        /// <summary>
        /// 返回的消息提示信息
        /// </summary>
        public string[] ReturnMessage
        {
            // Holds only failure lines from the last SendPosts run that had at least one URL; a
            // run where every post succeeds leaves an empty array.
            get { return _message; }
            set { _message = value; }
        }
        #endregion
        #region 私有方法

        /// <summary>
        /// 读取API请求的模板
        /// </summary>
        private XmlDocument LoadXml()
        {
            // Each call loads a fresh document, so values set for one request never carry into the
            // next. Load and lookup errors are swallowed, and the caller gets the document in
            // whatever state was reached.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(Utils.FileMapPath("~/api/Request.xml"));
                XmlElement root = xmlDoc.DocumentElement;
                root.SelectSingleNode("./appid").InnerText = appid;
            }
            catch { }
            return xmlDoc;
        }
        #endregion

        #region Public
        /// <summary>
        /// 注册新用户
        /// </summary>
        public void RegisterUser(string username, string password, string email)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./password").InnerText = password;
            // The question and answer nodes are always sent as fixed text; only username, password
            // and email come from the caller.
            root.SelectSingleNode("./question").InnerText = "提示问题";
            root.SelectSingleNode("./answer").InnerText = "提示答案";
            root.SelectSingleNode("./email").InnerText = email;
            // syskey is the 16-character MD5 form of username + apiKey; CheckKey on the receiving
            // side accepts this form as well as the 32-character one.
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            root.SelectSingleNode("./action").InnerText = "reguser";
            SendPosts("reguser", xmlDoc);
        }
        /// <summary>
        /// 修改用户密码
        /// </summary>
        public void ChangePassWord(string username, string password)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./password").InnerText = password;
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            // The action text must match a case label the receiver switches on; "update" is routed
            // by APIResponse to ModifyUser.
            root.SelectSingleNode("./action").InnerText = "update";
            SendPosts("update", xmlDoc);
        }
        /// <summary>
        /// 检查用户名和邮箱是否可以注册
        /// </summary>
        /// <param name="username"></param>
        /// <param name="email"></param>
        public void CheckRegister(string username, string email)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./email").InnerText = email;
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            root.SelectSingleNode("./action").InnerText = "checkname";
            // A rejection comes back with a status other than "0" and its message lands in
            // ReturnMessage.
            SendPosts("checkname", xmlDoc);
        }
        #region 用户登陆
        /// <summary>
        /// 用户登陆
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">加密过的密码</param>
        /// <param name="savecookie">记住Cookie时间</param>
        /// <param name="userip">当前登陆的IP</param>
        public void UserLogin(string username, string password, string savecookie, string userip)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./password").InnerText = password;
            // savecookie and userip are passed through unchanged as strings.
            root.SelectSingleNode("./savecookie").InnerText = savecookie;
            root.SelectSingleNode("./userip").InnerText = userip;
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            root.SelectSingleNode("./action").InnerText = "login";
            SendPosts("login", xmlDoc);
        }
        #endregion



        /// <summary>
        /// 退出用户登陆
        /// </summary>
        public void UserLogOut(string username)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            root.SelectSingleNode("./action").InnerText = "logout";
            SendPosts("logout", xmlDoc);
        }
        /// <summary>
        /// 删除用户，根据用户名称
        /// </summary>
        /// <param name="username">用户名称</param>
        public void DeleteUser(string username)
        {
            XmlDocument xmlDoc = LoadXml();
            XmlElement root = xmlDoc.DocumentElement;
            root.SelectSingleNode("./username").InnerText = username;
            root.SelectSingleNode("./syskey").InnerText = Utils.MD5(username + _config.apiKey, 16);
            root.SelectSingleNode("./action").InnerText = "delete";
            SendPosts("delete", xmlDoc);
        }
        /// <summary>
        /// 删除用户，根据用户ID
        /// </summary>
        /// <param name="userid">用户编号</param>
        public void DeleteUser(int userid)
        {
            // Resolves the id to a name first; when no ob_user row matches, nothing is posted and
            // ReturnMessage is left as it was.
            using (IDataReader reader = DbHelper.ExecuteReader("SELECT username FROM ob_user WHERE userid = " + userid))
            {
                if (reader.Read()) DeleteUser(reader[0].ToString());
            }
        }

        /// <summary>
        /// 发送XML数据到API接口
        /// </summary>
        /// <param name="action"></param>
        /// <param name="xmlDoc"></param>
        private void SendPosts(string action, XmlDocument xmlDoc)
        {
            // With no targets the method returns before touching _message, so ReturnMessage keeps
            // the result of an earlier call.
            if (postUrls.Length == 0) return;
            List<string> messages = new List<string>();
            string url;
            foreach (string postUrl in postUrls)
            {
                url = postUrl;
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    // The loop stops at the first target that fails, so later URLs are not
                    // contacted. For example, with three URLs and a failure on the second, the
                    // third gets no request and messages holds one line.
                    if (!SendPost(url, action, xmlDoc, ref messages))
                    {
                        break;
                    }
                }
            }
            _message = messages.ToArray();
        }

        private bool SendPost(string url, string action, XmlDocument xmlDoc, ref List<string> messages)
        {
            // The body is encoded with the system default code page, and ContentLength is set from
            // this byte count before the request stream is opened.
            byte[] data = Encoding.Default.GetBytes(xmlDoc.OuterXml);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.ContentLength = data.Length;
            try
            {
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                XmlDocument responseXML = new XmlDocument();
                // A null XmlResolver keeps the parser from fetching external DTDs or entities
                // named in the reply.
                responseXML.XmlResolver = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.Default))
                    responseXML.LoadXml(sr.ReadToEnd());
                XmlElement root = responseXML.DocumentElement;
                string status = root.SelectSingleNode("./status").InnerText;
                // Status "0" is the only success value. Anything else is read as a refusal, and
                // its appid and body/message are turned into one HTML line.
                if (status == "0")
                {
                    return true;
                }
                else
                {
                    string appId = root.SelectSingleNode("./appid").InnerText;
                    string message = root.SelectSingleNode("./body/message").InnerText;
                    messages.Add(appId + "错误提示：" + message + "<br />");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network errors and replies missing any expected node all end here and count as a
                // failure, which stops SendPosts.
                messages.Add("错误提示： " + ex.Message + "<br />");
                return false;
            }
        }
        #endregion
    }
}
