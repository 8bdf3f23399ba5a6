/*
 * HTTP entry point for applications that call the passport over the web. A request names its
 * application by appid in plain text and carries every other parameter inside q, AES-encrypted
 * with the MD5 of that application's key. After decryption, the request must hold a timestamp t
 * within five minutes of server time. The action field then picks one opAPI or PassportApp call,
 * and the result is written out as text.
 */
using System.Web;
using System.Collections.Specialized;

using LorvoRia.API.Common;
using LorvoRia.API.Data;
using LorvoRia.API.Model;

namespace LorvoRia.API
{
    /// <summary>
    /// 通行证接口, 供以web方式调用的应用使用
    /// </summary>
    public class PassportHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            //第一步 根据appid加载应用
            int appid = TypeParse.ToInt(context.Request.QueryString["appid"]);
            // The application list is read from the database on every request. An unknown appid
            // ends the request with no output.
            AppInfo app = App.GetList().Find(delegate(AppInfo ai) { return ai.AppId == appid; });
            if (app == null) return;

            //解析Q，用应用的KEY解密
            string decrypted = AES.Decrypt(context.Request.QueryString["q"], AES.GetMD5Key(app.AppKey));
            NameValueCollection queryParams = HttpUtility.ParseQueryString(decrypted);
            // A missing or unparsable t also fails here, so no action runs and nothing is written.
            if (!Utils.CheckTimeSpan(queryParams["t"])) return;//过期的请求不再处理
            opAPI op = new opAPI(appid, app.AppKey);
            string result = null;
            // An action not listed below leaves result null, which is still passed to
            // AjaxData.OutPutText.
            switch (queryParams["action"])
            {
                case "checkregister":
                    result = op.CheckUserRegister(queryParams["username"], queryParams["email"]).ToString();
                    break;
                case "checkusername":
                    result = op.CheckUserName(queryParams["username"]).ToString();
                    break;
                case "checkusermail":
                    result = op.CheckUserMail(queryParams["email"]).ToString();
                    break;
                case "reguser":
                    result = op.RegisterUser(queryParams["username"], queryParams["password"], queryParams["email"]).ToString();
                    break;
                case "checklogin":
                    // UserLogin and UserLogout already return strings, so unlike the int actions
                    // they need no ToString.
                    result = op.UserLogin(queryParams["username"], queryParams["password"]);
                    break;
                case "checklogout":
                    result = op.UserLogout(queryParams["username"]);
                    break;
                case "updateuserpwd":
                    result = op.UpdatePass(queryParams["username"], queryParams["password"]).ToString();
                    break;
                case "deleteuser":
                    result = op.DeleteUser(queryParams["username"]).ToString();
                    break;
                case "updateapplog":
                    result = op.UpdateAppLog(queryParams["ids"]).ToString();
                    break;
                case "getapplog":
                    // getapplog skips opAPI and passes the appid from the query string straight to
                    // PassportApp.GetLog.
                    result = PassportApp.GetLog(appid);
                    break;
            }
            AjaxData.OutPutText(result);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
