/*
 * Client side of the passport integration. Public methods turn each account operation into a query
 * string such as action=reguser&username=...&email=...&password=.... GetReturnText sends it either
 * over HTTP (opapitype 1, encrypted with the shared key) or straight to an in-process opAPI
 * object, and returns the reply as text. Numeric replies are parsed with TypeParse.ToInt and
 * mapped to messages by GetErrorMessage. The rest applies changes in the other direction:
 * SaveCookie and LogOut act on the local user and cookie, and ExecAppLog pulls the pending change
 * log, applies each entry to ob_user and acknowledges the handled entries.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Security.Principal;
using System.Web.Security;
using System.Collections.Specialized;

using LorvoRia.API;
using LorvoRia.API.Common;
using NorvoNix;
using NorvoNix.Common;
using NorvoNix.Data;
using NorvoNix.Model;
using NorvoNix.Core;

namespace NorvoNix.API
{
    public class opAPINew
    {
        #region 字段
        /// <summary>
        /// Taken once in the constructor, whereas the public config property reads api.config again
        /// on every access.
        /// </summary>
        private opApiConfig _config;
        #endregion

        public opAPINew()
        {
            //配置文件
            _config = config;
        }
        #region 私有方法

        /// <summary>
        /// Codes -1 to -6 get fixed text. Everything else, success values included, goes to
        /// default; for example "1" gives "通行证返回未知错误，错误代码1". So msg is never null.
        /// </summary>
        private string GetErrorMessage(string errornum)
        {
            string returnvalue = null;
            switch (errornum)
            {
                case "-1":
                    returnvalue = "用户名不合法";
                    break;
                case "-2":
                    returnvalue = "用户名包含不允许注册的词语";
                    break;
                case "-3":
                    returnvalue = "用户名已经存在";
                    break;
                case "-4":
                    returnvalue = "Email 格式有误";
                    break;
                case "-5":
                    returnvalue = "Email 不允许注册";
                    break;
                case "-6":
                    returnvalue = "Email 已经被注册";
                    break;
                default:
                    returnvalue = string.Format("通行证返回未知错误，错误代码{0}", errornum);
                    break;
            }
            return returnvalue;
        }
        #endregion
        #region public
        /// <summary>
        /// 检查注册用户名和密码
        /// </summary>
        /// <param name="username">用户名称</param>
        /// <param name="mail">Email</param>
        /// <param name="msg">执行后的消息</param>
        /// <returns></returns>
        public int CheckRegister(string username, string mail, out string msg)
        {
            // Values are URL-encoded so that & or = inside a name or email cannot split the
            // parameters. For example, a result of "-3" returns -3 with msg "用户名已经存在".
            string q = string.Format("action=checkregister&username={0}&email={1}", Utils.UrlEncode(username), Utils.UrlEncode(mail));
            string result = GetReturnText(q);
            msg = GetErrorMessage(result);
            return TypeParse.ToInt(result);

        }
        /// <summary>
        /// 用户注册
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="email">邮箱</param>
        /// <param name="msg">执行后的消息</param>
        /// <returns></returns>
        public int RegisterUser(string username, string password, string email, out string msg)
        {
            string q = string.Format("action=reguser&username={0}&email={1}&password={2}", Utils.UrlEncode(username), Utils.UrlEncode(email), Utils.UrlEncode(password));
            string result = GetReturnText(q);
            msg = GetErrorMessage(result);
            return TypeParse.ToInt(result);
        }
        /// <summary>
        /// 用户登陆
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">登陆的密码</param>
        /// <returns></returns>
        public string UserLogin(string username, string password)
        {
            string q = string.Format("action=checklogin&username={0}&password={1}", Utils.UrlEncode(username), Utils.UrlEncode(password));

            // Unlike the numeric calls, the reply text is returned as is, without TypeParse or
            // message mapping.
            string result = GetReturnText(q);

            return result;
        }
        /// <summary>
        /// 用户登出
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns>返回COOKIE</returns>
        public string UserLogOut(string username)
        {
            // password is sent empty, so logout carries the same parameter names as checklogin.
            string q = string.Format("action=checklogout&username={0}&password=", Utils.UrlEncode(username));
            string result = GetReturnText(q);

            return result;
        }
        /// <summary>
        /// 修改用户密码 接口方式
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public int UpdatePass(string username, string password)
        {
            string q = string.Format("action=updateuserpwd&username={0}&password={1}", Utils.UrlEncode(username), Utils.UrlEncode(password));

            string result = GetReturnText(q);
            return TypeParse.ToInt(result);
        }
        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="id">用户ID</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public int UpdatePass(int id, string password)
        {
            string name = GetUserNameById(id);
            // When GetUserNameById gives null, no remote call is made and 0 is returned.
            if (null != name) return UpdatePass(name, password);
            return 0;
        }
        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="username">用户名</param>
        /// <returns></returns>
        public int DeleteUser(string username)
        {
            string q = string.Format("action=deleteuser&username={0}", Utils.UrlEncode(username));
            string result = GetReturnText(q);
            return TypeParse.ToInt(result);
        }
        /// <summary>
        /// 获取日志处理信息
        /// </summary>
        /// <returns>返回的是一个表集合</returns>
        public DataSet GetAppLog()
        {
            string q = string.Format("action=getapplog");
            // Log fetching bypasses GetReturnText. With opapitype 1 it asks over HTTP and reads
            // the XML reply into a DataSet; any other type calls opAPI.AppLog directly.
            if (_config.opapitype == 1)
            {
                string result = GetReturnTextByWeb(q);
                DataSet ds = new DataSet();
                // An empty reply, which includes any HTTP failure, yields a DataSet with no
                // tables, and ExecAppLog treats that as nothing to do.
                if (!string.IsNullOrEmpty(result))
                {
                    ds.ReadXml(new System.IO.StringReader(result));
                }
                return ds;
            }
            else
            {
                LorvoRia.API.opAPI op = new opAPI(TypeParse.ToInt(_config.opapiAppid), _config.opapiKey);
                return op.AppLog();
            }
        }
        /// <summary>
        /// 更新日志
        /// </summary>
        /// <param name="ids">需要更新的id字符串</param>
        /// <returns></returns>
        public int UpdateAppLog(string ids)
        {
            // ids is inserted without URL encoding, as the comma-separated list built by
            // ExecAppLog, e.g. "7,9".
            string q = string.Format("action=updateapplog&ids={0}", ids);
            string result = GetReturnText(q);
            return TypeParse.ToInt(result);
        }
        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="id">用户ID</param>
        /// <returns></returns>
        public int DeleteUser(int id)
        {
            string name = GetUserNameById(id);
            if (null != name) return DeleteUser(name);
            return 0;
        }
        #endregion
        #region 返回DLL或是com的数据
        /// <summary>
        /// 获取返回的文本信息
        /// </summary>
        /// <param name="q">请求的文本头信息 </param>
        /// <returns></returns>
        private string GetReturnText(string q)
        {
            // opapitype 1 selects HTTP; every other value, including the default 0 when the
            // setting is missing, uses the in-process opAPI.
            if (_config.opapitype == 1)
            {
                return GetReturnTextByWeb(q);
            }
            else
            {
                return GetReturnTextByDll(q);
            }
        }
        /// <summary>
        /// 获取返回的文本信息
        /// </summary>
        /// <param name="q">请求的文本头信息 </param>
        /// <returns></returns>
        private string GetReturnTextByWeb(string q)
        {

            // The timestamp travels inside the encrypted text as t, matching what
            // PassportBridgeHandler strips and checks on the receiving side; only appid goes in
            // the clear.
            string timespan = Utils.GetTimeSpan();
            q = string.Format("{0}&t={1}", q, timespan);
            string key = AES.GetMD5Key(_config.opapiKey);
            // The ciphertext is URL-encoded so it survives as a single q value.
            string enQueryString = Utils.UrlEncode(AES.Encrypt(q, key));
            string result = GetHttpRequest(string.Format("{0}?q={1}&appid={2}",
                _config.opapiUrl, enQueryString, this._config.opapiAppid), null);

            return result;
        }
        /// <summary>
        /// 获取返回的文本信息
        /// </summary>
        /// <param name="q">请求的文本头信息 </param>
        /// <returns></returns>
        private string GetReturnTextByDll(string q)
        {
            // Parsing decodes the values that the public methods URL-encoded, so opAPI receives
            // plain text.
            NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(q);


            string action = queryParams["action"];
            opAPI op = new opAPI(TypeParse.ToInt(_config.opapiAppid), _config.opapiKey);
            // Only these actions are handled; any other action, such as getapplog, returns null.
            switch (action)
            {

                case "checkregister":
                    int v = op.CheckUserRegister(queryParams["username"], queryParams["email"]);
                    return v.ToString();
                case "checkusername":
                    v = op.CheckUserName(queryParams["username"]);
                    return v.ToString();
                case "checkusermail":
                    v = op.CheckUserMail(queryParams["email"]);
                    return v.ToString();
                case "reguser":
                    v = op.RegisterUser(queryParams["username"], queryParams["password"], queryParams["email"]);
                    return v.ToString();
                case "checklogin":
                    return op.UserLogin(queryParams["username"], queryParams["password"]);
                case "checklogout":
                    return op.UserLogout(queryParams["username"]);
                case "updateuserpwd":
                    v = op.UpdatePass(queryParams["username"], queryParams["password"]);
                    return v.ToString();
                case "deleteuser":
                    v = op.DeleteUser(queryParams["username"]);
                    return v.ToString();
                case "updateapplog":

                    v = op.UpdateAppLog(queryParams["ids"]);
                    return v.ToString();

            }
            return null;
        }
        private static string GetHttpRequest(string url, string post)
        {

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.AllowAutoRedirect = true;
            // The user agent of the current browser request is copied, which requires a current
            // HttpContext.
            httpWebRequest.UserAgent = HttpContext.Current.Request.UserAgent;
            httpWebRequest.KeepAlive = false;
            // A null or empty post means GET; otherwise the body is sent form-encoded in the
            // default code page.
            if (string.IsNullOrEmpty(post))
            {
                httpWebRequest.Method = "GET";
            }
            else
            {
                httpWebRequest.Method = "POST";
                // The text is first written to a MemoryStream only to learn its encoded byte
                // length, because ContentLength must be set before GetRequestStream. It is then
                // written again to the real request stream.
                Stream stream = new System.IO.MemoryStream();
                StreamWriter streamWriter = new StreamWriter(stream, System.Text.Encoding.Default, 1024);
                streamWriter.Write(post);
                streamWriter.Flush();
                long length = stream.Length;
                streamWriter.Close();
                stream.Close();
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.ContentLength = length;
                stream = httpWebRequest.GetRequestStream();
                streamWriter = new StreamWriter(stream, System.Text.Encoding.Default, 1024);
                streamWriter.Write(post);
                streamWriter.Close();
                stream.Close();
            }
            string text = string.Empty;
            // Timeout is in milliseconds, so the wait for a response is 20 seconds.
            httpWebRequest.Timeout = 20000;
            HttpWebResponse httpWebResponse = null;
            try
            {
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // Only a 200 reply is read. Other statuses and any exception give an empty string,
                // never null.
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = httpWebResponse.GetResponseStream();
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream, System.Text.Encoding.Default);
                    text = streamReader.ReadToEnd();
                    streamReader.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
            }
            return text;

        }
        #endregion
        #region 公共属性
        /// <summary>
        /// 获取整合接口配置
        /// </summary>
        public opApiConfig config
        {
            get { return opApiConfig.GetConfig(); }
        }
        /// <summary>
        /// 保存COOKIE信息
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cookiedate"></param>
        public void SaveCookie(string username, string password, string cookiedate)
        {
            // Expects the plain password: it is MD5-hashed here and validated in MD5 format, so an
            // already hashed value would not match.
            int id = DbFactory.CreateUserProvider().ValidateUser(username, Utils.MD5(password), PasswordFormat.MD5);
            if (id > 0)
            {
                // On success randompassword is rotated, and the new value goes into the cookie
                // through Users.SaveCookie together with cookiedate.
                string randomPassword = Utils.GetRandomString(32);
                string sql = "UPDATE ob_user SET LoginTimes = LoginTimes + 1 ,LastLoginTime = @LastLoginTime ,LastLoginIP = @LastLoginIP,randompassword = @randomPassword WHERE username = @username";
                DbParameter[] parms = {
                        DbHelper.MakeInParam("@randompassword",(DbType)SqlDbType.Char,32,randomPassword),
                        DbHelper.MakeInParam("@LastLoginIP",(DbType)SqlDbType.VarChar,15,RequestUtils.GetIp()),
                        DbHelper.MakeInParam("@LastLoginTime",(DbType)SqlDbType.DateTime,0,DateTime.Now),
                        DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                     };
                DbHelper.ExecuteNonQuery(sql, CommandType.Text, parms);
                NorvoNix.Core.Users.SaveCookie(id.ToString(), username, randomPassword, cookiedate, null);
            }
        }
        /// <summary>
        /// 保存COOKIE信息
        /// </summary>
        /// <param name="username"></param>
        public void SaveCookie(string username)
        {
            // Reads userid and the stored randomPassword. Unlike the other overload, no password
            // is checked, randomPassword is reused rather than rotated, and the cookie duration is
            // fixed at "3".
            DataRow dr = DbFactory.CreateUserProvider().UserData(username, "userid,randomPassword");
            if (null != dr)
            {

                string sql = "UPDATE ob_user SET LoginTimes = LoginTimes + 1 ,LastLoginTime = @LastLoginTime ,LastLoginIP = @LastLoginIP WHERE username = @username";
                DbParameter[] parms = {
                        DbHelper.MakeInParam("@LastLoginIP",(DbType)SqlDbType.VarChar,15,RequestUtils.GetIp()),
                        DbHelper.MakeInParam("@LastLoginTime",(DbType)SqlDbType.DateTime,0,DateTime.Now),
                        DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                     };
                DbHelper.ExecuteNonQuery(sql, CommandType.Text, parms);
                NorvoNix.Core.Users.SaveCookie(dr["userid"].ToString(), username, dr["randomPassword"].ToString(), "3", null);
            }
        }
        /// <summary>
        /// 用户退出
        /// </summary>
        public void LogOut()
        {
            // Removes only the local userlogin cookie; no remote call is made.
            HttpCookie _httpCookie = NorvoNix.Common.Cookies.httpCookie("userlogin");
            NorvoNix.Common.Cookies.Remove(_httpCookie);
        }
        #endregion
        #region 私有方法
        /// <summary>
        /// 通过用户ID获取用户的名称
        /// </summary>
        /// <param name="id">用户ID</param>
        /// <returns></returns>
        private string GetUserNameById(int id)
        {
            return TypeParse.ToString(DbHelper.ExecuteScalar("SELECT username FROM ob_user WHERE userid = " + id));
        }
        #endregion
        /// <summary>
        /// 执行API请求日志的方法
        /// </summary>
        public void ExecAppLog()
        {
            DataSet ds = GetAppLog();
            // With no log table, for example after a failed fetch, no acknowledgement call is made
            // either.
            if (ds == null || ds.Tables.Count == 0) return;
            DataTable dt = ds.Tables[0];
            List<string> ids = new List<string>();
            // Each row's getdata column holds a query string in the same form the public methods
            // build. A row's pkid goes into ids only when its change is applied here or is already
            // in place.
            foreach (DataRow dr in dt.Rows)
            {
                //把GetData 转成NameValueCollection
                NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(dr["getdata"].ToString());

                string action = queryParams["action"];
                switch (action)
                {
                    case "reguser":
                        string randomPassword = Utils.GetRandomString(32);
                        UserInfo userinfo = new UserInfo();
                        userinfo.randompassword = randomPassword;
                        userinfo.username = queryParams["username"];
                        userinfo.password = queryParams["password"];
                        userinfo.useremail = queryParams["email"];
                        // An existing username counts as done, so the entry is acknowledged
                        // without registering again; a failed Register leaves it out of ids.
                        if (NorvoNix.Core.Users.CheckUserExist(queryParams["username"]))//如果该用户名已存在则不再注册
                        {
                            ids.Add(dr["pkid"].ToString());
                            continue;
                        }
                        if (NorvoNix.Core.Users.Register(userinfo))//如果用户注册成功
                        {
                            ids.Add(dr["pkid"].ToString());

                        }
                        break;
                    case "deleteuser":
                        string sql = "SELECT userid FROM ob_user WHERE username =@username ";
                        DbParameter[] parms = {
                        DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,queryParams["username"])
                    };
                        int userId = TypeParse.ToInt(DbHelper.ExecuteScalar(sql, parms));
                        // An exception from DelOneUser is swallowed and leaves this entry
                        // unacknowledged.
                        try
                        {
                            NorvoNix.Core.Users.DelOneUser(userId);
                            ids.Add(dr["pkid"].ToString());
                        }
                        catch { }
                        break;
                    case "updateuserpwd":
                        // Only a positive count from UpdatePassWord acknowledges the entry; rows
                        // with any other action are never acknowledged.
                        if (NorvoNix.Core.Users.UpdatePassWord(queryParams["username"], queryParams["password"]) > 0)//如果密码修改成功
                        {
                            ids.Add(dr["pkid"].ToString());

                        }
                        break;
                }
            }
            // Acknowledges every handled pkid in one call. For example, rows 7 (registered) and 8
            // (delete threw) send ids=7. When nothing was handled, an empty ids list is still
            // sent.
            UpdateAppLog(string.Join(",", ids.ToArray()));
        }
    }
}
