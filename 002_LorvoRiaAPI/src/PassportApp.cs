/*
 * Builds HTML script tags that tell the other registered applications about a login or logout, and
 * passes application log reads and updates through to App. LogString walks every AppInfo from
 * App.GetList except the calling application. For each one it encrypts an action query with that
 * application's own key and points a script tag at that application's api path.
 */
using System;
using System.Data;
using System.Web;

using LorvoRia.API.Common;
using LorvoRia.API.Model;
using LorvoRia.API.Data;
using System.Collections.Generic;

namespace LorvoRia.API
{
    public class PassportApp
    {

        public static string LogString(string username, string password, int appid, APPLogMode logMode)
        {
            List<AppInfo> applist = App.GetList();
            List<string> JsCodeList = new List<string>();
            foreach (AppInfo ai in applist)
            {
                // The calling application is skipped, so with three registered applications the
                // result holds two tags.
                if (ai.AppId == appid) continue;
                string _ToDoAction = null;
                if (logMode == APPLogMode.Login)
                {
                    _ToDoAction = "checklogin";
                }
                else
                {
                    _ToDoAction = "checklogout";
                }
                // The plain query carries the action, the URL-encoded user name and password, and
                // a time value from Utils.GetTimeSpan. It is encrypted with a key derived from
                // this application's AppKey and URL-encoded again for use in src.
                string _appKeyString = string.Format("action={0}&username={1}&password={2}&t={3}", _ToDoAction, Utils.UrlEncode(username), Utils.UrlEncode(password), Utils.GetTimeSpan());
                string _appKey = Utils.UrlEncode(AES.Encrypt(_appKeyString, AES.GetMD5Key(ai.AppKey)));
                // The ticks make each generated src differ from the one produced by the previous
                // call.
                string _jsCode = string.Format("<script language=\"javascript\" src=\"{0}api/{1}?q={2}&t={3}\"></script>", ai.AppUrl, ai.AppUrlPath, _appKey, DateTime.Now.Ticks);
                JsCodeList.Add(_jsCode);
            }
            // Tags are separated by carriage returns; when there are no other applications the
            // result is an empty string.
            return string.Join("\r", JsCodeList.ToArray());
        }

        public static string GetLog(int appid)
        {
            return App.GetAppLog(appid).GetXml();
        }

        public static DataSet GetLogDataSet(int appid)
        {
            return App.GetAppLog(appid);
        }

        public static int UpdateLog(string ids, int appid)
        {
            // Null or empty ids return -1 without calling App.
            if (string.IsNullOrEmpty(ids)) return -1;
            return App.UpdateAppLog(ids, appid);
        }
    }
}
