/*
 * Shared helpers for the passport code: hex MD5 digests in 32- and 16-character forms, URL
 * encoding, writing a whole response, splitting lists, mapping virtual paths, random alphanumeric
 * strings, and minute-level timestamps. GetTimeSpan and CheckTimeSpan share the yyyyMMddHHmm
 * format, so one checks stamps made by the other. The HTTP helpers need a current request.
 */
using System;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LorvoRia.API.Common
{
    public class Utils
    {
        /// <summary>
        /// 62 characters in all (lowercase letters, uppercase letters, digits), indexed by
        /// GetRandomString.
        /// </summary>
        private const string RandomChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const string TimeSpanFormat = "yyyyMMddHHmm";

        /// <summary>
        /// MD5加密, 32位小写
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string MD5(string str)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // The input is encoded as UTF-8 before hashing, and a null str throws.
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sbu = new StringBuilder();
                foreach (byte by in b)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 16 hash bytes give 32
                    // characters.
                    sbu.Append(by.ToString("x2"));
                }
                return sbu.ToString();
            }
        }

        /// <summary>
        /// MD5加密, 16位取32位的第9至24位
        /// </summary>
        /// <param name="str"></param>
        /// <param name="length">16或32</param>
        /// <returns></returns>
        public static string MD5(string str, int length)
        {
            string md5 = MD5(str);
            // Any length other than 16 returns the full 32 characters.
            return length == 16 ? md5.Substring(8, 16) : md5;
        }

        /// <summary>
        /// URL编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string UrlEncode(string str)
        {
            return HttpUtility.UrlEncode(str);
        }

        /// <summary>
        /// 输出全部内容并结束响应
        /// </summary>
        /// <param name="str">内容</param>
        /// <param name="contentType">内容类型</param>
        /// <param name="encoding">编码</param>
        public static void ResponseWrite(string str, string contentType, Encoding encoding)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.ContentType = contentType;
            response.ContentEncoding = encoding;
            response.Write(str);
            // End stops the request here, so code after this call does not run.
            response.End();
        }

        /// <summary>
        /// 分割字符串, 去掉空项
        /// </summary>
        /// <param name="str"></param>
        /// <param name="separator">分隔符</param>
        /// <returns></returns>
        public static List<string> GetStringList(string str, string separator)
        {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(str))
            {
                // Empty pieces are dropped, so "1,,2," split on "," gives 1 and 2. Null or empty
                // input gives an empty list.
                list.AddRange(str.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries));
            }
            return list;
        }

        /// <summary>
        /// 获得当前应用中的物理路径
        /// </summary>
        /// <param name="path">如 ~/api/api.config</param>
        /// <returns></returns>
        public static string FileMapPath(string path)
        {
            return HttpContext.Current.Server.MapPath(path);
        }

        /// <summary>
        /// 生成由字母和数字组成的随机字符串
        /// </summary>
        /// <param name="length">长度</param>
        /// <returns></returns>
        public static string GetRandomString(int length)
        {
            byte[] b = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            StringBuilder sbu = new StringBuilder();
            foreach (byte by in b)
            {
                // Each random byte is reduced modulo 62 to pick a character. For example, byte 200
                // gives 200 % 62 = 14, which is the letter o.
                sbu.Append(RandomChars[by % RandomChars.Length]);
            }
            return sbu.ToString();
        }

        /// <summary>
        /// 当前时间戳, 格式yyyyMMddHHmm
        /// </summary>
        /// <returns></returns>
        public static string GetTimeSpan()
        {
            // Uses local server time to the minute, so stamps made within the same minute are
            // equal.
            return DateTime.Now.ToString(TimeSpanFormat);
        }

        /// <summary>
        /// 时间戳是否在5分钟之内, 防止请求被重复提交
        /// </summary>
        /// <param name="timespan">时间戳</param>
        /// <returns></returns>
        public static bool CheckTimeSpan(string timespan)
        {
            DateTime time;
            // A null provider means the current culture, and the format must match exactly. The
            // window works both ways: a stamp up to 5 minutes behind or ahead of local time
            // passes. Anything else, or a value that does not parse, fails.
            return DateTime.TryParseExact(timespan, TimeSpanFormat, null, System.Globalization.DateTimeStyles.None, out time)
                && Math.Abs((DateTime.Now - time).TotalMinutes) <= 5;
        }
    }
}
