/*
 * End-to-end tests that send HTTP requests to the running apps and the passport, then check their
 * databases. Http.Request returns a response with Body, SetCookie and Login(app), the last being
 * null once no login is left. Http.Call invokes a named API method with key/value arguments and
 * returns its text. Http.Scalar runs a one-parameter query against a named database, Http.OnDb
 * runs library code such as DbHelper, User or App against that database, and Http.WithSetting runs
 * a check with one app setting changed. Each test makes fresh user names so reruns do not collide.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using LorvoRia.API;
using LorvoRia.API.Common;
using LorvoRia.API.Data;
using LorvoRia.API.Model;
using NorvoNix.Core;
using Xunit;
using SiteUser = NorvoNix.Model.UserInfo;

// The running program (./start.sh): app1 in web mode, app2 in DLL mode, both through the passport.
public class WebTests
{
    /// <summary>
    /// A new random suffix on every call, unlike the single Tag per run in DataTests, so each test
    /// and each theory case gets its own names.
    /// </summary>
    static string NewName(string prefix)
    {
        return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    static int SiteUser(string db, string name, string password)
    {
        // Registers through the site's Users class while DbHelper targets the given database, then
        // reads the new userid back from that database's ob_user.
        Http.OnDb(db, () => Users.Register(new SiteUser { username = name, password = password, randompassword = "", useremail = name + "@example.com" }));
        return TypeParse.ToInt(Http.Scalar(db, "SELECT userid FROM ob_user WHERE username = @value", name));
    }

    static string Xml(string action, string username, string password = "", string syskey = null)
    {
        // {2} fills both the username and the email local part; syskey defaults to the key
        // Http.SysKey computes for this user, and a caller can pass a wrong one instead.
        return string.Format("<Request><appid>test</appid><action>{0}</action><syskey>{1}</syskey><username>{2}</username><password>{3}</password><email>{2}@example.com</email></Request>",
            action, syskey ?? Http.SysKey(username), username, password);
    }

    [Fact]
    public void APIResponseSyncsUsersByXml()
    {
        string name = NewName("x"), url = "app1/api/APIResponse.aspx";
        // Status 0 with the registration message means success; status 1 marks a refusal.
        Assert.Contains("<status>0</status><body><message>注册成功！", Http.Request(url, Xml("reguser", name, "pw1")).Body);
        // The domain column is set to the user's own id as text.
        Assert.Equal(Http.Scalar("app1", "SELECT userid FROM ob_user WHERE username = @value", name).ToString(), Http.Scalar("app1", "SELECT domain FROM ob_user WHERE username = @value", name));
        Assert.Contains("<status>1</status><body><message>用户名已存在，请更换！", Http.Request(url, Xml("checkname", name)).Body);
        // 51 characters is over the 50-character limit the message states.
        Assert.Contains("<status>1</status><body><message>用户名不能超过50个字符！", Http.Request(url, Xml("reguser", new string('n', 51))).Body);
        Assert.Contains("<message>修改密码成功！", Http.Request(url, Xml("update", name, "pw2")).Body);
        Assert.Equal(Utils.MD5("pw2"), Http.Scalar("app1", "SELECT password FROM ob_user WHERE username = @value", name));
        Assert.Contains("<status>0</status><body><message>OK", Http.Request(url, Xml("getinfo", name)).Body);
        Assert.Contains("<message>删除用户成功！", Http.Request(url, Xml("delete", name)).Body);
        Assert.Null(Http.Scalar("app1", "SELECT userid FROM ob_user WHERE username = @value", name));

        // A made-up syskey is refused even in a well-formed request.
        Assert.Contains("<message>安全码验证未通过！", Http.Request(url, Xml("delete", name, syskey: "0123456789abcdef")).Body);
        // Unclosed XML gets the bad-format message.
        Assert.Contains("<message>接收数据格式不合法！", Http.Request(url, "<Request>").Body);
        // With apienable off, the interface answers with its disabled message whatever the
        // request.
        Http.WithSetting("app1", "apienable", "false", () => Assert.Contains("<message>系统并未开启整合接口！", Http.Request(url, Xml("delete", name)).Body));
    }

    [Fact]
    public void APIResponseSysKeyCallLogsInAndOut()
    {
        string name = NewName("k");
        SiteUser("app1", name, "pw");
        // The query-string form: the syskey is computed for this name, and each request adds its
        // own password and savecookie.
        string url = "app1/api/APIResponse.aspx?syskey=" + Http.SysKey(name) + "&username=" + name;
        Assert.Contains("username=" + name, Http.Request(url + "&password=" + Utils.MD5("pw") + "&savecookie=1").Login("app1"));
        // Both the 32- and the 16-character MD5 of the password log in.
        Assert.NotNull(Http.Request(url + "&password=" + Utils.MD5("pw", 16) + "&savecookie=1").Login("app1"));
        // There were two logins above, so LoginTimes is 2.
        Assert.Equal(2, Http.Scalar("app1", "SELECT LoginTimes FROM ob_user WHERE username = @value", name));
        // Without a password, no login is left.
        Assert.Null(Http.Request(url).Login("app1"));
        // Appending x turns the username into the name plus x, which no longer matches the syskey
        // computed for the name.
        Assert.Contains("安全码验证未通过", Http.Request(url + "x&password=x").Body);
    }

    [Fact]
    public void APIRequestReachesTheOtherSite()
    {
        string name = NewName("r");
        // APIRequest methods answer with empty text on success and with an error prefix on
        // failure; the user must then appear in the passport's ob_user.
        Assert.Equal("", Http.Call("app1", "APIRequest.RegisterUser", "username", name, "password", "pw1", "email", name + "@example.com").Trim());
        Assert.NotNull(Http.Scalar("passport", "SELECT userid FROM ob_user WHERE username = @value", name));
        Assert.Contains("norvonix错误提示：用户名已存在，请更换！", Http.Call("app1", "APIRequest.CheckRegister", "username", name, "email", "x@example.com"));
        Assert.Equal("", Http.Call("app1", "APIRequest.ChangePassWord", "username", name, "password", "pw2").Trim());
        Assert.Equal(Utils.MD5("pw2"), Http.Scalar("passport", "SELECT password FROM ob_user WHERE username = @value", name));
        Assert.Equal("", Http.Call("app1", "APIRequest.UserLogin", "username", name, "password", Utils.MD5("pw2"), "savecookie", "1", "userip", "127.0.0.1").Trim());
        Assert.Equal("", Http.Call("app1", "APIRequest.UserLogOut", "username", name).Trim());
        Http.Call("app1", "APIRequest.DeleteUser", "username", name);
        Assert.Null(Http.Scalar("passport", "SELECT userid FROM ob_user WHERE username = @value", name));

        SiteUser("passport", name, "pw");
        // Deleting by app1's own userid still removes the row created separately in the passport.
        Http.Call("app1", "APIRequest.DeleteUser", "userid", SiteUser("app1", name, "pw").ToString());
        Assert.Null(Http.Scalar("passport", "SELECT userid FROM ob_user WHERE username = @value", name));
        // An apiurls entry pointing at a port with no listener makes the call return error text.
        Http.WithSetting("app1", "apiurls", "http://127.0.0.1:1/api/APIResponse.aspx", () => Assert.Contains("错误提示", Http.Call("app1", "APIRequest.UserLogOut", "username", name)));
        Http.WarmUp();
    }

    static int Logs(int appid, string getdata)
    {
        // Counts log rows for one app whose getdata matches exactly, so every expected query
        // string below must match character for character.
        return TypeParse.ToInt(Http.OnDb("passport", () => DbHelper.ExecuteScalar("SELECT COUNT(*) FROM [Passport_applog] WHERE appid = @appid AND getdata = @getdata",
            DbHelper.MakeInParam("@appid", (DbType)SqlDbType.Int, 0, appid), DbHelper.MakeInParam("@getdata", (DbType)SqlDbType.NVarChar, 200, getdata))));
    }

    /// <summary>
    /// In the first case app1, with its own site database, notifies app2 (appid 2); in the second,
    /// app2 uses the passport database as its site database and notifies app1 (appid 1).
    /// </summary>
    [Theory]
    [InlineData("app1", "app1", "app2", 2)]
    [InlineData("app2", "passport", "app1", 1)]
    public void OpAPINewWorksThroughThePassport(string app, string siteDb, string other, int otherId)
    {
        string name = NewName("o"), email = name + "@example.com", user = "SELECT userpassword FROM [Passport_user] WHERE username = @value";
        // Success starts with "1" and a newline; the & and + in the password exercise encoding.
        Assert.StartsWith("1\n", Http.Call(app, "opAPINew.RegisterUser", "username", name, "password", "p&w+1", "email", email));
        Assert.Equal(Utils.MD5("p&w+1"), Http.Scalar("passport", user, name));
        // The other app's log holds the password and email URL-encoded, so "p&w+1" cannot split
        // the query string.
        Assert.Equal(1, Logs(otherId, "action=reguser&username=" + name + "&password=" + Utils.UrlEncode("p&w+1") + "&email=" + Utils.UrlEncode(email)));
        // -3 is the duplicate-name answer; the email is fresh, so only the name is at fault.
        Assert.Equal("-3\nmsg=用户名已经存在", Http.Call(app, "opAPINew.CheckRegister", "username", name, "mail", "free" + email));

        string login = Http.Call(app, "opAPINew.UserLogin", "username", name, "password", "p&w+1");
        // The login answer is the user's fields, then $$, then script tags whose src points at the
        // other app's bridge handler with an encrypted q; the calling app itself never appears.
        Assert.StartsWith("userid=" + name + "&email=" + email + "$$<script", login);
        Assert.Contains("src=\"http://127.0.0.1:8080/" + other + "/api/PassportBridgeHandler.ashx?q=", login);
        Assert.DoesNotContain("/" + app + "/", login);
        Assert.Contains("/" + other + "/api/PassportBridgeHandler.ashx?q=", Http.Call(app, "opAPINew.UserLogOut", "username", name));

        Assert.Equal("1", Http.Call(app, "opAPINew.UpdatePass", "username", name, "password", "pw2"));
        // pw2 has no characters that need encoding, so it is logged as written.
        Assert.Equal(1, Logs(otherId, "action=updateuserpwd&username=" + name + "&password=pw2"));
        // Registers the user in the site database so that an id exists for the id-based calls that
        // follow.
        int id = SiteUser(siteDb, name, "pw2");
        Assert.Equal("1", Http.Call(app, "opAPINew.UpdatePass", "id", id.ToString(), "password", "pw3"));
        Assert.Equal(Utils.MD5("pw3"), Http.Scalar("passport", user, name));

        // SaveCookie with a password leaves a login that holds it; without a password it still
        // logs in, and LogOut clears it.
        Assert.Contains("password=", Http.Request(app + "/example.ashx?call=opAPINew.SaveCookie&username=" + name + "&password=pw2&cookiedate=3").Login(app));
        Assert.NotNull(Http.Request(app + "/example.ashx?call=opAPINew.SaveCookie&username=" + name).Login(app));
        Assert.Null(Http.Request(app + "/example.ashx?call=opAPINew.LogOut").Login(app));

        Assert.Equal("1", Http.Call(app, "opAPINew.DeleteUser", "id", id.ToString()));
        Assert.Null(Http.Scalar("passport", user, name));
        Assert.Equal(1, Logs(otherId, "action=deleteuser&username=" + name));
        // A second delete finds no user and answers 0.
        Assert.Equal("0", Http.Call(app, "opAPINew.DeleteUser", "username", name));

        // appid is the calling app's own: 2 when the other app is app1, otherwise 1, so the app2
        // case gives 2.
        int appid = otherId == 1 ? 2 : 1;
        Http.OnDb("passport", () => App.AddAppLog(new LogInfo { GetData = "action=test&username=" + name, PostData = "", AppId = appid, TimeSpan = "1" }));
        // GetAppLog answers in XML that escapes & as &amp;, so the pattern matches that form and
        // captures the pkid.
        Match pkid = Regex.Match(Http.Call(app, "opAPINew.GetAppLog"), "<pkid>(\\d+)</pkid>\\s*<getdata>action=test&amp;username=" + name);
        Assert.True(pkid.Success);
        Assert.Equal("1", Http.Call(app, "opAPINew.UpdateAppLog", "ids", pkid.Groups[1].Value));
        // Once marked, the entry is no longer listed.
        Assert.DoesNotContain(name, Http.Call(app, "opAPINew.GetAppLog"));
    }

    [Fact]
    public void PassportBridgeHandlerLogsInOutAndReplaysTheAppLog()
    {
        string name = NewName("b"), added = NewName("a"), gone = NewName("g");
        SiteUser("app1", name, "p&w");
        SiteUser("app1", gone, "pw");
        Http.Call("app2", "opAPINew.RegisterUser", "username", name, "password", "p&w", "email", name + "@example.com");
        // Picks the script src aimed at app1 out of app2's login or logout answer, then requests
        // it the way a page would.
        Func<string, string> src = scripts => Regex.Match(scripts, "src=\"([^\"]*/app1/[^\"]*)\"").Groups[1].Value;
        Assert.Contains("username=" + name, Http.Request(src(Http.Call("app2", "opAPINew.UserLogin", "username", name, "password", "p&w"))).Login("app1"));
        Assert.Null(Http.Request(src(Http.Call("app2", "opAPINew.UserLogOut", "username", name))).Login("app1"));
        // A q whose t is an hour old, with p&w written as p%26w; the handler must not set a
        // userlogin cookie for it.
        string old = Uri.EscapeDataString(AES.Encrypt("action=checklogin&username=" + name + "&password=p%26w&t=" + DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmm"), AES.GetMD5Key("app1key")));
        Assert.DoesNotContain("userlogin", Http.Request("app1/api/PassportBridgeHandler.ashx?q=" + old).SetCookie ?? "");

        // Sum forces the lazy Select to run so all three logs are written; the order matters
        // because the update has to follow the register.
        Http.OnDb("passport", () => new[] { "action=reguser&username=" + added + "&password=pw1&email=e", "action=updateuserpwd&username=" + added + "&password=pw2", "action=deleteuser&username=" + gone }
            .Select(q => App.AddAppLog(new LogInfo { GetData = q, PostData = "", AppId = 1, TimeSpan = "1" })).Sum());
        // A bare request with no q replays app 1's pending log.
        Http.Request("app1/api/PassportBridgeHandler.ashx");
        Assert.Equal(Utils.MD5("pw2"), Http.Scalar("app1", "SELECT password FROM ob_user WHERE username = @value", added));
        Assert.Null(Http.Scalar("app1", "SELECT userid FROM ob_user WHERE username = @value", gone));
        // Replayed entries leave app 1's pending list.
        Assert.DoesNotContain(Http.OnDb("passport", () => App.GetAppLog(1)).Tables[0].Rows.Cast<DataRow>(), r => r["getdata"].ToString().Contains(added) || r["getdata"].ToString().Contains(gone));
    }

    [Fact]
    public void UCenterHandlerAnswersTestAndSyncsLogin()
    {
        string name = NewName("c");
        SiteUser("app1", name, "pw");
        // Builds a code with app1key and time=1 appended, using the same authcode tested in
        // RulesTests.
        Func<string, string> url = q => "app1/api/UCenterHandler.ashx?code=" + Uri.EscapeDataString(uc_discuz.DiscuzAuthcodeEncode(q + "&time=1", "app1key"));
        // action=test answers "1" while the interface is on.
        Assert.Equal("1", Http.Request(url("action=test")).Body);
        Assert.Contains("username=" + name, Http.Request(url("action=synlogin&username=" + name)).Login("app1"));
        Assert.Null(Http.Request(url("action=synlogout")).Login("app1"));
        // With op_apienable off, every call gets the disabled message.
        Http.WithSetting("app1", "op_apienable", "false", () => Assert.Equal("系统未开启UCenter接口", Http.Request(url("action=test")).Body));
    }

    [Fact]
    public void PassportHandlerServesKnownAppsOnly()
    {
        string name = NewName("p");
        // Always encrypts with app1key and a t for the current minute in yyyyMMddHHmm form; only
        // appid varies.
        Func<string, string, string> ask = (appid, q) => Http.Request("passport/api/PassportHandler.ashx?appid=" + appid + "&q=" + Uri.EscapeDataString(AES.Encrypt(q + "&t=" + DateTime.Now.ToString("yyyyMMddHHmm"), AES.GetMD5Key("app1key")))).Body;
        Assert.Equal("1", ask("1", "action=reguser&username=" + name + "&password=pw&email=" + name + "@example.com"));
        // -3 answers an existing name and -6 an existing email; 1 means free or done.
        Assert.Equal("-3", ask("1", "action=checkusername&username=" + name));
        string old = Uri.EscapeDataString(AES.Encrypt("action=checkusername&username=" + name + "&t=" + DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmm"), AES.GetMD5Key("app1key")));
        // A t that is an hour old gets an empty answer.
        Assert.Equal("", Http.Request("passport/api/PassportHandler.ashx?appid=1&q=" + old).Body);
        Assert.Equal("-6", ask("1", "action=checkusermail&email=" + name + "@example.com"));
        Assert.Equal("1", ask("1", "action=checkusermail&email=free" + name + "@example.com"));
        // The unknown appid 9 gets an empty answer.
        Assert.Equal("", ask("9", "action=checkusername&username=" + name));
    }

    [Fact]
    public void PassportKeepsUCenterInStep()
    {
        string name = NewName("u"), other = NewName("v");
        Assert.StartsWith("1\n", Http.Call("app2", "opAPINew.RegisterUser", "username", name, "password", "pw", "email", name + "@example.com"));
        // A positive uc_userid shows the registration also reached the UCenter side.
        Assert.True(TypeParse.ToInt(Http.Scalar("passport", "SELECT uc_userid FROM [Passport_user] WHERE username = @value", name)) > 0);

        // with the passport's row gone, UCenter still holds the name: it is refused, and the login goes through UCenter
        Http.OnDb("passport", () => User.DeleteUser(name));
        // The -3 comes while the passport has no row for the name, as the next check confirms.
        Assert.StartsWith("-3\n", Http.Call("app2", "opAPINew.RegisterUser", "username", name, "password", "pw", "email", "new" + name + "@example.com"));
        Assert.Null(Http.Scalar("passport", "SELECT userid FROM [Passport_user] WHERE username = @value", name));
        // The answer carries the email given at the first registration.
        Assert.StartsWith("userid=" + name + "&email=" + name + "@example.com$$", Http.Call("app2", "opAPINew.UserLogin", "username", name, "password", "pw"));
        Assert.Equal("", Http.Call("app2", "opAPINew.UserLogin", "username", name, "password", "wrong"));

        // a deleted user leaves UCenter too, so the name can register again
        Http.Call("app2", "opAPINew.RegisterUser", "username", other, "password", "pw", "email", other + "@example.com");
        // Delete answers 1, and the re-register after it must again start with 1.
        Assert.Equal("1", Http.Call("app2", "opAPINew.DeleteUser", "username", other));
        Assert.StartsWith("1\n", Http.Call("app2", "opAPINew.RegisterUser", "username", other, "password", "pw", "email", other + "@example.com"));
    }
}
