/*
 * Loads the API and UC integration settings from the XML file under the site's api folder. Each
 * GetConfig call builds a new object, rereads the file through the current HTTP context, finds
 * each add element by its key and copies its value attribute into a public field. Nothing is
 * cached. Any failure is swallowed, including a missing file, a missing key or no HTTP context.
 * Fields set before the failure keep their values and the rest stay at their defaults: null
 * strings and false flags.
 */
using System;
using System.Web;
using System.Xml;

namespace LorvoRia.API
{
    /// <summary>
    /// Holds the general API switch, key and URL list read from the config file.
    /// </summary>
    public class ApiConfig
    {
        public bool apiEnable;
        public string apiKey;
        public string apiUrls;

        /// <summary>
        /// Keys are read in order apienable, apikey, apiurls. A missing apienable therefore also
        /// leaves apiKey and apiUrls null.
        /// </summary>
        public static ApiConfig GetConfig()
        {
            ApiConfig api = new ApiConfig();

            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(HttpContext.Current.Server.MapPath("~/api/api.config"));
                XmlElement xe = xmldoc.DocumentElement;

                //api 是否开启
                api.apiEnable = xe.SelectSingleNode("./add[@key='apienable']").SelectSingleNode("./@value").InnerText.Equals("true");

                //api 通行密钥
                api.apiKey = xe.SelectSingleNode("./add[@key='apikey']").SelectSingleNode("./@value").InnerText;
            
                //api urls
                api.apiUrls = xe.SelectSingleNode("./add[@key='apiurls']").SelectSingleNode("./@value").InnerText;
            }
            catch
            {

            }
            // The returned object is never null, even when the file could not be read.
            return api;
        }

    }

    /// <summary>
    /// Holds the UC connection settings from the same file as ApiConfig.
    /// </summary>
    public class ucApiConfig
    {
        public string uc_api;
        public string uc_ip;
        public string uc_key;
        public string uc_charset;
        public string uc_appid;
        public bool uc_enable;

        /// <summary>
        /// uc_enable is read last, so a missing or broken entry for any earlier key leaves it
        /// false.
        /// </summary>
        public static ucApiConfig GetConfig()
        {
            ucApiConfig api = new ucApiConfig();

            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(HttpContext.Current.Server.MapPath("~/api/api.config"));
                XmlElement xe = xmldoc.DocumentElement;

                //api 文件
                api.uc_api = xe.SelectSingleNode("./add[@key='uc_api']").SelectSingleNode("./@value").InnerText;

                //api 应用id
                api.uc_appid = xe.SelectSingleNode("./add[@key='uc_appid']").SelectSingleNode("./@value").InnerText;

                //api 编码
                api.uc_charset = xe.SelectSingleNode("./add[@key='uc_charset']").SelectSingleNode("./@value").InnerText;

                //api 应用服务器ip
                api.uc_ip = xe.SelectSingleNode("./add[@key='uc_ip']").SelectSingleNode("./@value").InnerText;

                //api 通讯密钥
                api.uc_key = xe.SelectSingleNode("./add[@key='uc_key']").SelectSingleNode("./@value").InnerText;

                //uc 是否开启
                api.uc_enable = xe.SelectSingleNode("./add[@key='uc_enable']").SelectSingleNode("./@value").InnerText.Equals("true"); 
               
            }
            catch
            {

            }
            return api;
        }

    }


}
