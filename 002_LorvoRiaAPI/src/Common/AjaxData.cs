/*
 * Writes the body of the current HTTP response through Utils.ResponseWrite, always UTF-8, with the
 * content type chosen by method: XML, HTML text or JSON. String and array inputs for XML are
 * wrapped in a Response root with one item element per value, each in a CDATA section. The
 * single-string form first splits on '$' and adds a url element after the items. The JSON form
 * also sets no-cache headers before writing.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.Web;
using LorvoRia.API.Common;

namespace LorvoRia.API.Common
{
    public class AjaxData
    {
        public static void OutputXml(XmlDocument xmlDoc)
        {
            // A null document writes an empty body with the XML content type rather than throwing.
            string str = xmlDoc == null ? string.Empty : xmlDoc.InnerXml;
            Utils.ResponseWrite(str, "text/xml", Encoding.UTF8);
        }

        public static void OutputXml(string strings)
        {
            // Passing an empty url still emits an empty url element, so both string overloads
            // produce the same element layout.
            AjaxData.OutputXml(strings, "");
        }

        public static void OutputXml(string strings,string url)
        {
            Utils.ResponseWrite(HandleXml(strings,url), "text/xml", Encoding.UTF8);
        }

        public static void OutputXml(string[] strings)
        {
            Utils.ResponseWrite(HandleXml(strings), "text/xml", Encoding.UTF8);
        }

        public static void OutPutText(string str)
        {
            Utils.ResponseWrite(str, "text/html", Encoding.UTF8);
        }

        /// <summary>
        /// JSON
        /// </summary>
        /// <param name="str"></param>
        public static void OutPutJson(string str)
        {
            HttpContext.Current.Response.AddHeader("Pragma", "no-cache");
            HttpContext.Current.Response.Expires = -1;
            HttpContext.Current.Response.Buffer = true;

            Utils.ResponseWrite(str, "text/json", Encoding.UTF8);
        }

        /// <summary>
        /// Builds the XML text by hand. Values go inside CDATA, so they are not entity-escaped.
        /// </summary>
        private static string HandleXml(string strings,string url)
        {
            StringBuilder sbu = new StringBuilder();
            sbu.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
	        sbu.Append("<Response>");

            // '$' separates items. For example "a$b" gives items a and b, and "a$" gives a and an
            // empty item, because Split keeps trailing empty parts.
            if (strings.Contains("$"))
            {
                string[] strs = strings.Split('$');
                for (int i = 0; i < strs.Length; i++)
                {
                    sbu.Append("<item><![CDATA[" + strs[i] + "]]></item>");
                }
            }
            else
            {
                sbu.Append("<item><![CDATA[" + strings + "]]></item>");
            }
            sbu.Append("<url><![CDATA[" + url + "]]></url>");

	        sbu.Append("</Response>");   
            return sbu.ToString();
        }

        /// <summary>
        /// Unlike the single-string form, this writes no url element and does no '$' splitting.
        /// Each array entry becomes exactly one item.
        /// </summary>
        private static string HandleXml(string[] strings)
        {
            StringBuilder sbu = new StringBuilder();
            sbu.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sbu.Append("<Response>");

            for (int i = 0; i < strings.Length; i++)
            {
                sbu.Append("<item><![CDATA[" + strings[i] + "]]></item>");
            }
            
            sbu.Append("</Response>");
            return sbu.ToString();
        }


    }
}
