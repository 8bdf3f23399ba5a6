/*
 * Reads values from the current HttpContext, so both methods need a live request and throw outside
 * one.
 */
using System;
using System.Web;

namespace LorvoRia.API.Common
{
    public class RequestUtils
    {
        /// <summary>
        /// 获得当前请求的客户端IP
        /// </summary>
        /// <returns></returns>
        public static string GetIp()
        {
            return HttpContext.Current.Request.UserHostAddress;
        }

        /// <summary>
        /// 获得QueryString或Form的值, 不存在时返回空字符串
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string Get(string name)
        {
            HttpRequest request = HttpContext.Current.Request;
            // A query-string value wins over a posted form field with the same name. A missing
            // value becomes an empty string, never null.
            return request.QueryString[name] ?? request.Form[name] ?? string.Empty;
        }
    }
}
