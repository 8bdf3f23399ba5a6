// UCenter stand-in: a small in-memory user centre for this project's tests and local runs, since no
// UCenter server can be had here. It answers POST index.php the way the passport's ucAPI calls it
// (m=user, a=register|check_username|check_email|login|delete, input = authcode of the arguments),
// decoding input with the project's uc_discuz. Usage: mono UCenter.exe [--port 8091] [--key uc_key]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using LorvoRia.API;

class Program
{
    class User { public int Uid; public string Name, Password, Email; }

    static readonly List<User> users = new List<User>();
    static int nextUid = 1;

    static void Main(string[] args)
    {
        string port = "8091", key = "";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = args[i + 1];
            if (args[i] == "--key") key = args[i + 1];
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("UCenter stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string answer = "";
            if (context.Request.Url.AbsolutePath.EndsWith("/index.php") && context.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                NameValueCollection form = HttpUtility.ParseQueryString(body, Encoding.UTF8);
                NameValueCollection input = HttpUtility.ParseQueryString(uc_discuz.DiscuzAuthcodeDecode(form["input"], key), Encoding.UTF8);
                if (form["m"] == "user" && input["time"] != null)
                {
                    lock (users) answer = Answer(form["a"], input);
                }
            }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }

    static string Answer(string action, NameValueCollection input)
    {
        string username = input["username"] ?? "", email = input["email"] ?? "";
        User user = users.Find(u => string.Equals(u.Name, username, StringComparison.OrdinalIgnoreCase));
        switch (action)
        {
            case "check_username":
                return CheckName(username).ToString();
            case "check_email":
                return CheckEmail(email).ToString();
            case "register":
                // Registration checks only length, whitespace, quotes, email format and
                // duplicates, so it never returns -2 or -5, which UCenter gives for censored names
                // and disallowed email domains.
                int result = CheckName(username);
                if (result == 1) result = CheckEmail(email);
                if (result != 1) return result.ToString();
                // The password is stored and later compared exactly as sent, whereas UCenter
                // stores a salted hash.
                users.Add(new User { Uid = nextUid, Name = username, Password = input["password"], Email = email });
                return (nextUid++).ToString();
            case "login":
                int uid = user == null ? -1 : user.Password != input["password"] ? -2 : user.Uid;
                StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><root>");
                string[] items = { uid.ToString(), username, input["password"], user == null ? "" : user.Email, "0" };
                for (int i = 0; i < items.Length; i++)
                    xml.AppendFormat("<item id=\"{0}\"><![CDATA[{1}]]></item>", i, items[i]);
                return xml.Append("</root>").ToString();
            case "delete":
                List<string> uids = new List<string>((input["uid"] ?? "").Split(','));
                return users.RemoveAll(u => uids.Contains(u.Uid.ToString())).ToString();
        }
        return "";
    }

    static int CheckName(string username)
    {
        if (username.Length < 3 || username.Length > 15 || Regex.IsMatch(username, "[\\s'\"]")) return -1;
        if (users.Exists(u => string.Equals(u.Name, username, StringComparison.OrdinalIgnoreCase))) return -3;
        return 1;
    }

    static int CheckEmail(string email)
    {
        if (!Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) return -4;
        if (users.Exists(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) return -6;
        return 1;
    }
}
