/*
 * Receives account-sync calls from partner applications and replies with a small XML status
 * document. OnLoad checks the config switch and then takes one of two routes. A syskey in the
 * query string means a sign-in or sign-out to apply to this browser through cookies. Without it,
 * the posted XML body's action selects register, update, delete or name check. Every route
 * verifies the caller with CheckKey against the shared apiKey first. Replies go through OutPutXml,
 * which ends the response, so the first reply written is the one the caller receives.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;
using NorvoNix.Common;
using NorvoNix.Core;
using NorvoNix.Data;
using NorvoNix.Model;
using System.Data.Common;
using LorvoRia.API.Common;

namespace NorvoNix.API
{
    /// <summary>
    /// 响应外部对本应用程序进行的用户同步操作。
    /// </summary>
    public class APIResponse : System.Web.UI.Page
    {
        public APIResponse()
        {

        }
        /// <summary>
        /// 页面加载方法
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // The config file is read on each request, so edits to api.config apply to the next
            // call.
            ApiConfig _config = ApiConfig.GetConfig();
            if (_config.apiEnable)
            {
                string syskey = RequestUtils.Get("syskey");
                if (syskey.Length > 0)//是否为登陆请求，如果登陆验证用户和密码是否一致
                {
                    if (CheckKey(syskey, _config.apiKey, RequestUtils.Get("username")))
                    {
                        // A non-empty password means sign in and set the cookie; an empty one
                        // means sign out. Neither path writes an XML reply.
                        if (RequestUtils.Get("password").Length > 0)
                            SaveCookie();
                        else
                            LogOut();
                    }
                    else
                        OutPutXml("1", "安全码验证未通过！");
                }
                else
                    LoadRequest(_config.apiKey);//把传入的xml文本加载成doc，进行解析
            }
            else
                OutPutXml("1", "系统并未开启整合接口！");
            base.OnLoad(e);
        }

        /// <summary>
        /// 读取接受的XML文本
        /// </summary>
        /// <param name="apiKey"></param>
        private void LoadRequest(string apiKey)
        {
            bool status = true;
            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver keeps the parser from loading external DTDs or entities named in
            // the posted body.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(Request.InputStream);
                XmlElement root = xmlDoc.DocumentElement;
                // All four nodes are required. If any is missing, the exception is caught below
                // and the caller gets the invalid-format reply.
                string appId = root.SelectSingleNode("./appid").InnerText;
                string syskey = root.SelectSingleNode("./syskey").InnerText;
                string action = root.SelectSingleNode("./action").InnerText;
                string username = root.SelectSingleNode("./username").InnerText;
                if (CheckKey(syskey, apiKey, username))
                {

                    // Matching ignores case. login, logout, getinfo and unknown actions do nothing
                    // here and just get the OK reply.
                    switch (action.ToLower())
                    {
                        case "reguser": RegisterUser(xmlDoc); break;    //用户注册,以xml为载体
                        case "login": break;
                        case "logout": break;
                        case "update": ModifyUser(xmlDoc); break;       //更新用户，主要是修改用户密码
                        case "delete": DeleteUser(xmlDoc); break;       //删除用户，以xml为载体
                        case "getinfo": break;
                        case "checkname": CheckRegister(xmlDoc); break; //检查用户名是否可以注册
                        default: break;
                    }
                    // Reached only when the chosen handler wrote no reply of its own, for instance
                    // a checkname that passed or an update with an empty password.
                    OutPutXml("0", "OK");
                }
                else
                    OutPutXml("1", "安全码验证未通过！");
            }
            catch
            {
                status = false;
            }
            if (!status)
                OutPutXml("1", "接收数据格式不合法！");
        }
        /// <summary>
        /// 用户删除
        /// </summary>
        private void DeleteUser(XmlDocument xmlDoc)
        {
            XmlElement root = xmlDoc.DocumentElement;
            string username = root.SelectSingleNode("./username").InnerText;
            // The success reply is written right after the call, without inspecting any result
            // from Users.DelOneUser.
            Users.DelOneUser(username);
            OutPutXml("0", "删除用户成功！");
        }
        /// <summary>
        /// 用户修改
        /// </summary>
        private void ModifyUser(XmlDocument xmlDoc)
        {
            XmlElement root = xmlDoc.DocumentElement;
            string username = root.SelectSingleNode("./username").InnerText;
            string password = root.SelectSingleNode("./password").InnerText;
            // An empty password leaves the record unchanged and writes no reply here, so
            // LoadRequest then answers OK.
            if (password.Length > 0)
            {
                string sql = "UPDATE ob_user SET password = @password,randompassword=@randompassword WHERE username =@username ";
                // The incoming password is stored as its MD5 hash, and randompassword is replaced
                // with a fresh 32-character random string in the same statement.
                DbParameter[] parms = {
                DbHelper.MakeInParam("@password",(DbType)SqlDbType.Char,32,Utils.MD5(password)),
                DbHelper.MakeInParam("@randompassword",(DbType)SqlDbType.Char,32,Utils.GetRandomString(32)),
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                     };
                DbHelper.ExecuteNonQuery(sql, parms);
                OutPutXml("0", "修改密码成功！");
            }
        }
        /// <summary>
        /// 检查用户是否可以注册
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private bool CheckRegister(XmlDocument xmlDoc)
        {
            XmlElement root = xmlDoc.DocumentElement;
            string username = root.SelectSingleNode("./username").InnerText;
            string email = root.SelectSingleNode("./email").InnerText;
            // Existence is tested before Users.CheckRegName, so a taken name always gets the fixed
            // message. Otherwise any non-null text from CheckRegName is sent as the refusal
            // reason.
            if (Users.CheckUserExist(username))
            {
                OutPutXml("1", "用户名已存在，请更换！");
                return false;
            }
            else
            {
                string msg = Users.CheckRegName(username);
                if (null != msg)
                {
                    OutPutXml("1", msg);
                    return false;
                }
                else
                    return true;
            }
        }
        /// <summary>
        /// 用户注册
        /// </summary>
        /// <param name="xmlDoc"></param>
        private void RegisterUser(XmlDocument xmlDoc)
        {
            // A refused name has already been answered inside CheckRegister, so nothing more is
            // written here.
            if (CheckRegister(xmlDoc))
            {
                XmlElement root = xmlDoc.DocumentElement;
                string username = root.SelectSingleNode("./username").InnerText;
                string randomPassword = Utils.GetRandomString(32);
                UserInfo user = new UserInfo();
                user.randompassword = randomPassword;
                user.username = username;
                // The password is handed to Users.Register exactly as received.
                user.password = root.SelectSingleNode("./password").InnerText;
                user.useremail = root.SelectSingleNode("./email").InnerText;
                if (Users.Register(user))//如果用户注册成功,更新相应的domain为userid字段
                {
                    // After a successful insert, the new row's domain column is set to its own
                    // userid.
                    string sql = "UPDATE ob_user SET domain = userid  WHERE username = @username";
                    DbParameter[] parms = {
                        DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,user.username)
                    };
                    DbHelper.ExecuteNonQuery(sql, parms);
                    // OutPutXml ends the response, so the failure reply below is only reached when
                    // Users.Register returns false.
                    OutPutXml("0", "注册成功！");
                }
                OutPutXml("1", "注册失败！");
            }
        }
        /// <summary>
        /// 输出XML返回信息
        /// </summary>
        /// <param name="status">状态</param>
        /// <param name="message">消息</param>
        private void OutPutXml(string status, string message)
        {
            // Clear drops anything already buffered so the XML is the whole body; Expires = 0
            // keeps clients from caching the status.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.ContentEncoding = System.Text.Encoding.Default;
            Response.Expires = 0;
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // The template is resolved relative to the current page's folder. If loading it
                // fails the body stays empty, but the response still ends.
                xmlDoc.Load(Server.MapPath("./Response.xml"));
                XmlElement root = xmlDoc.DocumentElement;
                root.SelectSingleNode("./status").InnerText = status;
                root.SelectSingleNode("./body/message").InnerText = message;
                Response.Write(xmlDoc.InnerXml);
            }
            catch { }
            Response.End();

        }
        /// <summary>
        /// 保存用户Cookie，包括登陆
        /// </summary>
        private void SaveCookie()
        {
            string username = RequestUtils.Get("username");
            string password = RequestUtils.Get("password");
            string savecookie = RequestUtils.Get("savecookie");
            //加密方式
            PasswordFormat format = PasswordFormat.MD5;
            // A 16-character password is checked as PasswordFormat.UCenter and any other length as
            // MD5; for example, a 32-character hex hash goes the MD5 way.
            if (password.Length == 16) format = PasswordFormat.UCenter;
            int id = DbFactory.CreateUserProvider().ValidateUser(username, password, format);
            // ValidateUser gives the user id on success; a result of 0 or less leaves the database
            // and cookies untouched.
            if (id > 0)
            {
                string randomPassword = Utils.GetRandomString(32);
                // Each sign-in bumps LoginTimes, records the time and client IP, and rotates
                // randompassword; the new value is the one handed to Users.SaveCookie.
                string sql = "UPDATE ob_user SET LoginTimes = LoginTimes + 1 ,LastLoginTime = @LastLoginTime ,LastLoginIP = @LastLoginIP,randompassword = @randomPassword WHERE username = @username";
                DbParameter[] parms = {
                        DbHelper.MakeInParam("@randompassword",(DbType)SqlDbType.Char,32,randomPassword),
                        DbHelper.MakeInParam("@LastLoginIP",(DbType)SqlDbType.VarChar,15,RequestUtils.GetIp()),
                        DbHelper.MakeInParam("@LastLoginTime",(DbType)SqlDbType.DateTime,0,DateTime.Now),
                        DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                     };
                DbHelper.ExecuteNonQuery(sql, CommandType.Text, parms);
                Users.SaveCookie(id.ToString(), username, randomPassword, savecookie, null);
            }
        }
        /// <summary>
        /// 退出登陆
        /// </summary>

        private void LogOut()
        {
            // Only the userlogin cookie is removed; no database row changes.
            HttpCookie _httpCookie = NorvoNix.Common.Cookies.httpCookie("userlogin");
            NorvoNix.Common.Cookies.Remove(_httpCookie);
        }
        /// <summary>
        /// 检查传输过来的密钥
        /// </summary>
        /// <param name="sysKey"></param>
        /// <param name="apiKey"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        private bool CheckKey(string sysKey, string apiKey, string userName)
        {
            // The length picks the digest form. 32 characters are compared with the full MD5 of
            // userName + apiKey, and 16 with the short form that APIRequest sends, ignoring case.
            // Any other length, including an empty key, fails.
            if (sysKey.Length == 32)
            {
                if (string.Equals(sysKey, Utils.MD5(userName + apiKey), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (sysKey.Length == 16)
            {
                if (string.Equals(sysKey, Utils.MD5(userName + apiKey, 16), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
