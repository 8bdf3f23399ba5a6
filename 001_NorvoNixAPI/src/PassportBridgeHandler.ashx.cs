/*
 * Entry point a passport service calls to sign users in or out of this site, or to trigger log
 * processing. With a q parameter, it decrypts q with a key derived from op_apikey and parses the
 * result as a query string. It then drops the t timestamp, rejects the call if Utils.CheckTimeSpan
 * fails, and acts on the action value. Without q it runs opAPINew.ExecAppLog. Nothing is written
 * to the response in either case.
 */
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;
using System.Collections.Specialized;

using LorvoRia.API;
using LorvoRia.API.Common;
using NorvoNix;
using NorvoNix.API;
using NorvoNix.Common;

namespace NorvoNix.API
{
    public class PassportBridgeHandler : IHttpHandler
    {
        int _appid = 0;
        string _appkey = null;
        string _querystring = null;
        string _timespan = null;
        public void ProcessRequest(HttpContext context)
        {
            // 第一步 先加载op api的配置
            opAPINew API = new opAPINew();
            if (API.config.opapiEnable)
            {
                string q = context.Request.QueryString["q"];
                if (!string.IsNullOrEmpty(q))
                {
                    //第一步 加载api_config
                    _appid = TypeParse.ToInt(API.config.opapiAppid);
                    _appkey = API.config.opapiKey;
                    //解析Q，解析获取配置信息
                    string decrypted = AES.Decrypt(q, AES.GetMD5Key(_appkey));
                    NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(decrypted);
                    _timespan = queryParams["t"];
                    queryParams.Remove("t");//先把时间戳参数剔除一遍，做数据验证
                    _querystring = queryParams.ToString();
                    if (!Utils.CheckTimeSpan(_timespan)) return;//过期的请求不再处理

                    //动作
                    string action = queryParams["action"];
                    switch (action)
                    {

                        case "checklogin":
                            // The password is passed as received; opAPINew.SaveCookie hashes it
                            // with MD5 before checking, and "3" is the cookie duration value it
                            // forwards.
                            API.SaveCookie(queryParams["username"], queryParams["password"], "3");
                            break;
                        case "checklogout":
                            API.LogOut();
                            break;
                    }
                }
                else
                {
                    API.ExecAppLog();
                }

            }
        }

        public bool IsReusable
        {
            get
            {
                // Not reusable, so each request gets a fresh instance and the per-request fields
                // are never shared.
                return false;
            }
        }
    }
}
