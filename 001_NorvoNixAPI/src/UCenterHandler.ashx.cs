/*
 * Handles sync calls that carry an encoded code parameter, decoded with op_apikey through
 * DiscuzAuthcodeDecode into a query string. The action picks a reply of "1" for test, a sign-in by
 * username alone, or a sign-out, all through opAPINew. When the op API is switched off, the caller
 * gets a plain-text notice instead.
 */
using System.Web;
using System.Web.SessionState;
using System.Collections.Specialized;

namespace NorvoNix.API
{
    public class UCenterHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {

            //第一步 加载api配置
            opAPINew API = new opAPINew();
            if (API.config.opapiEnable)
            {
                //解析Q，解析获取配置信息
                string _querystring = LorvoRia.API.uc_discuz.DiscuzAuthcodeDecode(context.Request.QueryString["code"], API.config.opapiKey);
                NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(_querystring);
                string action = queryParams["action"];
                // A code that decodes to no action produces no output at all.
                if (action != null)
                    switch (action)
                    {

                        case "test":
                            OutPut("1", context);
                            break;
                        case "synlogin":
                            // Signs the user in from the stored randomPassword without any
                            // password check, leaving that value unchanged.
                            API.SaveCookie(queryParams["username"]);
                            break;
                        case "synlogout":
                            API.LogOut();
                            break;
                    }
            }
            else
            {
                OutPut("系统未开启UCenter接口", context);
            }

        }
        /// <summary>
        /// 输出的流数据
        /// </summary>
        /// <param name="message"></param>
        private void OutPut(string message, HttpContext context)
        {
            context.Response.Clear();
            context.Response.ContentType = "text/html";
            context.Response.ContentEncoding = System.Text.Encoding.Default;
            context.Response.Expires = 0;
            context.Response.Write(message);
            // Response.End stops further processing once the message is written.
            context.Response.End();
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
