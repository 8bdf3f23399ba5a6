/*
 * Loads the two groups of integration settings from ~/api/api.config, where each value sits in an
 * add element picked out by its key attribute. ApiConfig holds the push-style sync settings used
 * by APIRequest and APIResponse. opApiConfig holds the op_ settings used by opAPINew and the two
 * handlers. Both readers build a new object from the file on every call and never cache it.
 */
using System.Xml;
using NorvoNix.Common;
using LorvoRia.API.Common;
using System.Xml.Serialization;

namespace NorvoNix.API
{
    public class ApiConfig
    {
        public bool apiEnable;
        public string apiKey;
        public string apiUrls;

        public static ApiConfig GetConfig()
        {
            ApiConfig iconfig = new ApiConfig();
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(Utils.FileMapPath("~/api/api.config"));
                XmlElement root = xmldoc.DocumentElement;
                // Only the exact lowercase text "true" enables the API; "True" or "1" leave it
                // off.
                iconfig.apiEnable = root.SelectSingleNode("./add[@key='apienable']").SelectSingleNode("./@value").InnerText == "true";
                iconfig.apiKey = root.SelectSingleNode("./add[@key='apikey']").SelectSingleNode("./@value").InnerText;
                iconfig.apiUrls = root.SelectSingleNode("./add[@key='apiurls']").SelectSingleNode("./@value").InnerText;
            }
            catch { }
            return iconfig;
        }
    }
    public class opApiConfig
    {
        public bool opapiEnable;
        public string opapiKey;
        public string opapiUrl;
        public string opapiAppid;
        public int opapitype;

        public static opApiConfig GetConfig()
        {
            opApiConfig iconfig = new opApiConfig();
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(Utils.FileMapPath("~/api/api.config"));
                XmlElement root = xmldoc.DocumentElement;
                iconfig.opapiEnable = root.SelectSingleNode("./add[@key='op_apienable']").SelectSingleNode("./@value").InnerText == "true";
                // Keys are read in this order, so a missing op_apitype also leaves op_apikey,
                // op_apiurl and op_apiappid null.
                iconfig.opapitype = TypeParse.ToInt(root.SelectSingleNode("./add[@key='op_apitype']").SelectSingleNode("./@value").InnerText);
                iconfig.opapiKey = root.SelectSingleNode("./add[@key='op_apikey']").SelectSingleNode("./@value").InnerText;
                iconfig.opapiUrl = root.SelectSingleNode("./add[@key='op_apiurl']").SelectSingleNode("./@value").InnerText;
                iconfig.opapiAppid = root.SelectSingleNode("./add[@key='op_apiappid']").SelectSingleNode("./@value").InnerText;

            }
            catch { }
            return iconfig;
        }

    }
}
