using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LorvoRia.API.Common;
using LorvoRia.API.Data;

// Calls the running program (./start.sh) over HTTP, and reads the databases behind it.
static class Http
{
    public const string Base = "http://127.0.0.1:8080/";
    public const string SiteKey = "sitekey";

    public class Answer
    {
        public string Body, SetCookie;

        // the value of the site's login cookie, or null when it was removed
        public string Login(string app)
        {
            Match m = Regex.Match(SetCookie ?? "", app + "_userlogin=([^;]*);.*?expires=([^;,]*,[^;]*)", RegexOptions.IgnoreCase);
            Assert(m.Success, "no login cookie: " + SetCookie);
            return DateTime.Parse(m.Groups[2].Value) > DateTime.Now ? m.Groups[1].Value : null;
        }
    }

    static void Assert(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    public static Answer Request(string url, string xml = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : Base + url);
        if (xml != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            request.Method = "POST";
            request.ContentType = "text/xml";
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return new Answer { Body = sr.ReadToEnd(), SetCookie = response.Headers["Set-Cookie"] };
        }
    }

    // the example page: one public method of opAPINew or APIRequest with its arguments
    public static string Call(string app, string call, params string[] args)
    {
        string query = string.Concat(Enumerable.Range(0, args.Length / 2).Select(i => "&" + args[2 * i] + "=" + Uri.EscapeDataString(args[2 * i + 1])));
        return Request(app + "/example.ashx?call=" + call + query).Body;
    }

    public static string SysKey(string username)
    {
        return Utils.MD5(username + SiteKey, 16);
    }

    // read once: in this test host, Mono's ConfigurationManager at times loses Tests.dll.config midway
    public static readonly string PassportDb = WebConfig.DefaultConnectionString, App1Db = WebConfig.GetConnectionString("app1").ConnectionString;

    // runs f on the database of app1 ("app1") or on the passport's, which app2 shares
    public static T OnDb<T>(string db, Func<T> f)
    {
        DbHelper.ConnectionString = db == "app1" ? App1Db : PassportDb;
        try { return f(); }
        finally { DbHelper.ConnectionString = PassportDb; }
    }

    public static object Scalar(string db, string sql, string value)
    {
        return OnDb(db, () => DbHelper.ExecuteScalar(sql, DbHelper.MakeInParam("@value", (System.Data.DbType)System.Data.SqlDbType.NVarChar, 50, value)));
    }

    // what ./start.sh sends each site's APIResponse page: under Mono the next few answers that end inside a catch
    // are wrong after a start, and again after a request whose call to another site failed (see README)
    public static void WarmUp()
    {
        foreach (string app in new[] { "app1", "app2" })
            for (int i = 0; i < 20; i++)
                Request(app + "/api/APIResponse.aspx", "<Request><appid/><syskey>0000000000000000</syskey><action>checkname</action><username>warmup</username></Request>");
    }

    // changes one setting of a running site's api/api.config for the time of f
    public static void WithSetting(string app, string key, string value, Action f)
    {
        string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run", app, "api/api.config"));
        string original = File.ReadAllText(path);
        File.WriteAllText(path, Regex.Replace(original, "key=\"" + key + "\" value=\"[^\"]*\"", "key=\"" + key + "\" value=\"" + value + "\""));
        try { f(); }
        finally { File.WriteAllText(path, original); }
    }
}
