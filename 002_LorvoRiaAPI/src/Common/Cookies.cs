/*
 * Reads and writes cookies whose names carry a configured prefix, and sets their domain from a
 * configured value when that value is non-empty. httpCookie and Get read from the current request,
 * and Add and Remove write to the current response, so all four need an active HTTP request.
 * Remove goes through Add after moving the expiry a day into the past.
 */
using System;
using System.Web;


namespace LorvoRia.API.Common
{
    public class Cookies
    {
        /// <summary>
        /// Cookie域值
        /// </summary>
        public static string CookieDomain
        {
            get
            {
                // Read from the app settings on every access, not cached; an empty value leaves
                // each cookie's domain untouched.
                return WebConfig.GetAppSetting("op_CookieDomain");
            }
        }

        /// <summary>
        /// Cookie前缀
        /// </summary>
        public static string CookiesName
        {
            get
            {
                return WebConfig.GetAppSetting("op_CookiesName");
            }
        }

        /// <summary>
        /// 获得指定Cookie值
        /// </summary>
        /// <param name="cookieName"></param>
        /// <returns></returns>
        public static HttpCookie httpCookie(string cookieName)
        {
            // The stored name is the prefix followed by the given name, e.g. prefix "abc" and name
            // "user" give key "abcuser"; Get builds the same key, so both take the unprefixed
            // name.
            string key = string.Format("{0}{1}", CookiesName, cookieName);
            // Unlike Get, this does not return null: a missing cookie yields a fresh empty one
            // under the prefixed key, and it reaches the browser only if it is passed to Add.
            HttpCookie cookie = HttpContext.Current.Request.Cookies.Get(key) == null ? new HttpCookie(key) : HttpContext.Current.Request.Cookies[key];
            if (!string.IsNullOrEmpty(CookieDomain))
            {
                cookie.Domain = CookieDomain;
            }
            return cookie;
        }

        /// <summary>
        /// 添加一个Cookie
        /// </summary>
        /// <param name="cookie"></param>
        public static void Add(HttpCookie cookie)
        {
            // A null cookie is ignored and nothing is written.
            if (cookie != null)
            {
                if (!string.IsNullOrEmpty(CookieDomain))
                {
                    cookie.Domain = CookieDomain;
                }
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
        }


        /// <summary>
        /// 删除Cookie对象
        /// </summary>
        /// <param name="cookie"></param>
        public static void Remove(HttpCookie cookie)
        {
            if (cookie != null)
            {
                if (!string.IsNullOrEmpty(CookieDomain))
                {
                    cookie.Domain = CookieDomain;
                }
                // An expiry one day back makes the browser drop the cookie, so its name must
                // already be the stored, prefixed name.
                cookie.Expires = DateTime.Now.AddDays(-1);
                Add(cookie);
            }
        }

        /// <summary>
        /// 取得Cookie值对象
        /// </summary>
        /// <param name="cookieName">Cookie名称</param>
        /// <returns></returns>
        public static HttpCookie Get(string cookieName)
        {
            string key = string.Format("{0}{1}", CookiesName, cookieName);
            // Returns null when the request has no such cookie; the domain is set only on a cookie
            // that exists.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            if (cookie != null)
            {
                if (!string.IsNullOrEmpty(CookieDomain))
                {
                    cookie.Domain = CookieDomain;
                }
            }
            return cookie;
        }
    }
}
