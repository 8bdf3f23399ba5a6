/*
 * Integration tests that run DbHelper, the passport User and App classes, and the site's user
 * layer (through the Site alias) against a live passport database. The constructor points the
 * static DbHelper.ConnectionString at Http.PassportDb before every test. That shared static,
 * together with exact row counts and consecutive identity values, is why the assembly attribute
 * turns off parallel runs. Rows are keyed by fixed appid values (901 to 906) or by names built
 * from Tag, and several asserts count exactly, so they expect no leftover rows for those appids.
 * One password check runs in a second AppDomain whose config selects the MD5OLD format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Linq;
using LorvoRia.API.Common;
using LorvoRia.API.Data;
using LorvoRia.API.Model;
using Xunit;
using Site = NorvoNix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataTests
{
    /// <summary>
    /// Eight hex characters of a new GUID, fixed once per run, so names and log text written here
    /// differ from earlier runs; for example, a user name becomes "u" followed by these eight
    /// characters.
    /// </summary>
    static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);

    public DataTests()
    {
        // xUnit builds a new instance for each test, so this static is reset before every test.
        DbHelper.ConnectionString = Http.PassportDb;
    }

    static DbParameter Text(string name, string value)
    {
        // Binds a string as an NVarChar parameter of size 50; the enum cast passes the SqlDbType
        // value to the DbType parameter by its number.
        return DbHelper.MakeInParam(name, (DbType)SqlDbType.NVarChar, 50, value);
    }

    static int PendingLogs(int appid)
    {
        // Counts only rows still pending (appstate 0) for one appid; the inserts below never set
        // appstate, so the tests rely on the column coming out 0 by default.
        return TypeParse.ToInt(DbHelper.ExecuteScalar("SELECT COUNT(*) FROM [Passport_applog] WHERE appid = @appid AND appstate = 0",
            DbHelper.MakeInParam("@appid", (DbType)SqlDbType.Int, 0, appid)));
    }

    [Fact]
    public void DbHelperTransactionsCommitWholeOrNothing()
    {
        // The blank middle entry adds no row and does not fail the batch: two inserts here plus
        // one parameterised insert on the next line give the exact 3 checked below.
        DbHelper.ExecuteSqlTran(new List<string> { "INSERT INTO [Passport_applog] (getdata,appid) VALUES ('tran1', 901)", " ", "INSERT INTO [Passport_applog] (getdata,appid) VALUES ('tran1', 901)" });
        DbHelper.ExecuteSqlTran(new List<string> { "INSERT INTO [Passport_applog] (getdata,appid) VALUES (@content, 901)" }, new[] { Text("@content", "tran2") });
        Assert.Equal(3, PendingLogs(901));

        // Keys are SQL texts and values their parameters; the second command targets a table that
        // does not exist, so the first insert for 902 must roll back with it.
        var failing = new Dictionary<string, DbParameter[]>
        {
            { "INSERT INTO [Passport_applog] (getdata,appid) VALUES (@getdata, 902)", new[] { Text("@getdata", "tran3") } },
            { "INSERT INTO [no_such_table] (x) VALUES (1)", null }
        };
        // The database error comes out of ExecuteSqlTran, and its message names the missing table.
        Exception e = Assert.ThrowsAny<Exception>(() => DbHelper.ExecuteSqlTran(failing));
        Assert.Contains("no_such_table", e.Message);
        Assert.Equal(0, PendingLogs(902));

        // A hand-managed connection and transaction: the helper overloads that take trans must run
        // inside it and see its uncommitted insert.
        using (DbConnection conn = DbHelper.Factory.CreateConnection())
        {
            conn.ConnectionString = DbHelper.ConnectionString;
            conn.Open();
            using (DbTransaction trans = conn.BeginTransaction())
            {
                DbHelper.ExecuteNonQuery(trans, "INSERT INTO [Passport_applog] (getdata,appid) VALUES ('tran4', 906)", CommandType.Text);
                // The using closes the reader before the scalar runs on the same connection.
                using (IDataReader dr = DbHelper.ExecuteReader(DbHelper.ConnectionString, trans, "SELECT getdata FROM [Passport_applog] WHERE appid = 906", CommandType.Text))
                    Assert.True(dr.Read());
                Assert.Equal(1, TypeParse.ToInt(DbHelper.ExecuteScalar(DbHelper.ConnectionString, trans, "SELECT COUNT(*) FROM [Passport_applog] WHERE appid = 906", CommandType.Text)));
                // After rollback the row seen inside the transaction is gone, which the count
                // below checks.
                trans.Rollback();
            }
        }
        Assert.Equal(0, PendingLogs(906));
    }

    [Fact]
    public void DbHelperWritesAndReadsBack()
    {
        int id;
        // This overload returns the affected row count and puts the new pkid into id.
        int rows = DbHelper.ExecuteNonQuery(out id, "INSERT INTO [Passport_applog] (getdata,appid,appstate) VALUES (@getdata, 903, 0)", CommandType.Text, Text("@getdata", "write" + Tag));
        Assert.Equal(1, rows);
        Assert.True(id > 0);
        int id2;
        DbHelper.ExecuteNonQuery(out id2, "INSERT INTO [Passport_applog] (getdata,appid,appstate) VALUES ('second', 903, 0)");
        // Expects consecutive identities, so no other insert may land between the two calls.
        Assert.Equal(id + 1, id2);
        // The trailing string is bound to @content, while the id is concatenated into the SQL
        // text.
        Assert.Equal(1, DbHelper.ExecuteSql("UPDATE [Passport_applog] SET postdata = @content WHERE pkid = " + id, "posted"));
        // Both 903 rows move from appstate 0 to 1, so 2 rows are affected, and the reader below
        // expects 1.
        Assert.Equal(2, DbHelper.ExecuteNonQuery("UPDATE [Passport_applog] SET appstate = appstate + 1 WHERE appid = 903"));

        using (IDataReader dr = DbHelper.ExecuteReader("SELECT getdata,postdata,appstate FROM [Passport_applog] WHERE pkid = @pkid", DbHelper.MakeInParam("@pkid", (DbType)SqlDbType.Int, 0, id)))
        {
            Assert.True(dr.Read());
            Assert.Equal("write" + Tag, dr["getdata"]);
            Assert.Equal("posted", dr["postdata"]);
            Assert.Equal(1, dr["appstate"]);
        }
        Assert.Equal("second", DbHelper.ExecuteScalar("SELECT getdata FROM [Passport_applog] WHERE pkid = " + id2));
        DataSet ds = DbHelper.GetDataSet("SELECT pkid FROM [Passport_applog] WHERE appid = 903 ORDER BY pkid");
        // Exactly the two rows written here, in pkid order.
        Assert.Equal(new object[] { id, id2 }, ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        Assert.True(DbHelper.Exists("SELECT pkid FROM [Passport_applog] WHERE getdata = @getdata", Text("@getdata", "write" + Tag)));
        Assert.False(DbHelper.Exists("SELECT pkid FROM [Passport_applog] WHERE getdata = 'never written'"));
    }

    [Fact]
    public void PassportUserRowsAreCheckedUpdatedAndDeleted()
    {
        string name = "u" + Tag, userid;
        // AddUser returns the affected count and hands back the new user id as text, parsed as a
        // Guid later; both the full and the 16-character MD5 are stored, and GetUCid must return
        // the uc_userid of 7.
        Assert.Equal(1, User.AddUser(new UserInfo { username = name, userpassword = Utils.MD5("pw1"), userpassword16 = Utils.MD5("pw1", 16), useremail = name + "@example.com", regip = "127.0.0.1", regdate = DateTime.Now, uc_userid = 7 }, out userid));
        Assert.True(User.CheckExistByName(name));
        Assert.True(User.CheckExistByEmail(name + "@example.com"));
        Assert.False(User.CheckExistByName("x" + name));
        Assert.Equal(7, User.GetUCid(name));

        string checkedId, mail;
        Assert.True(User.CheckUserPass(name, "pw1", out checkedId, out mail));
        Assert.Equal(userid, checkedId);
        // The short overload, without out values, gives false for a wrong password.
        Assert.False(User.CheckUserPass(name, "wrong"));
        Assert.Equal(1, User.UpdatePass(name, "pw2"));
        Assert.False(User.CheckUserPass(name, "pw1"));
        // Now only userpassword16 matches "old", because userpassword still holds the hash of pw2.
        DbHelper.ExecuteNonQuery("UPDATE [Passport_user] SET userpassword16 = @password WHERE username = @username", Text("@password", Utils.MD5("old", 16)), Text("@username", name));
        // Under the default format from the config, a match on userpassword16 alone is refused,
        // while the MD5OLD domain on the next line accepts it.
        Assert.False(User.CheckUserPass(name, "old"));
        Assert.True(CheckUserPassInMd5Old(name, "old"));

        Assert.Equal(1, User.UpdateMail(name, "new" + name + "@example.com"));
        // UpdateUser changes password and email in one call; the out mail below shows the email
        // changed.
        Assert.Equal(1, User.UpdateUser(name, "pw3", "third" + name + "@example.com"));
        Assert.True(User.CheckUserPass(name, "pw3", out checkedId, out mail));
        Assert.Equal("third" + name + "@example.com", mail);

        // CheckLogined compares the given value with randompassword, so a known value is written
        // directly along with the database's current time.
        DbHelper.ExecuteNonQuery("UPDATE [Passport_user] SET randompassword = @password, lastlogintime = getdate() WHERE username = @username", Text("@password", "random" + Tag), Text("@username", name));
        UserInfo info;
        Assert.False(User.CheckLogined(name, "wrong", out info));
        Assert.True(User.CheckLogined(name, "random" + Tag, out info));
        Assert.Equal(new Guid(userid), info.userid);
        Assert.Equal("127.0.0.1", info.regip);
        // lastlogintime comes from the database clock, so the check only asks that it be close to
        // local time.
        Assert.True((DateTime.Now - info.lastlogin).TotalMinutes < 5);
        // A NULL lastlogintime must still log in and map to DateTime.MinValue.
        DbHelper.ExecuteNonQuery("UPDATE [Passport_user] SET lastlogintime = @time WHERE username = @username", DbHelper.MakeInParam("@time", (DbType)SqlDbType.DateTime, 0, DBNull.Value), Text("@username", name));
        Assert.True(User.CheckLogined(name, "random" + Tag, out info));
        Assert.Equal(DateTime.MinValue, info.lastlogin);

        Assert.Equal(1, User.RenameUserName(name, "r" + name));
        Assert.Equal(1, User.DeleteUser("r" + name));
        // A minimal user with no password fields, used only to test DeleteUser by Guid.
        User.AddUser(new UserInfo { username = name, useremail = "", regip = "", regdate = DateTime.Now }, out userid);
        Assert.Equal(1, User.DeleteUser(new Guid(userid)));
        Assert.False(User.CheckExistByName(name));
    }

    // op_PasswordFormat is read from the config file: check in a domain whose config says MD5OLD
    static bool CheckUserPassInMd5Old(string username, string password)
    {
        // The copied config differs only in that every value="MD5" becomes value="MD5OLD"; the
        // temp file is overwritten on each call.
        string config = Path.Combine(Path.GetTempPath(), "md5old.dll.config");
        File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("value=\"MD5\"", "value=\"MD5OLD\""));
        // The same base directory lets the new domain load the same assemblies, but with the
        // edited config.
        AppDomain domain = AppDomain.CreateDomain("MD5OLD", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            // Statics are per domain, so the connection string travels in the args along with the
            // user name and password.
            domain.SetData("args", new[] { username, password, Http.PassportDb });
            // Runs the static method inside the new domain, so no instance has to cross the domain
            // boundary.
            domain.DoCallBack(CheckUserPassHere);
            return (bool)domain.GetData("result");
        }
        finally
        {
            // Unloading in finally drops the domain even when the check throws.
            AppDomain.Unload(domain);
        }
    }

    static void CheckUserPassHere()
    {
        string[] args = (string[])AppDomain.CurrentDomain.GetData("args");
        // The connection string set by the test constructor belongs to the other domain, so it is
        // set again here.
        DbHelper.ConnectionString = args[2];
        AppDomain.CurrentDomain.SetData("result", User.CheckUserPass(args[0], args[1]));
    }

    [Fact]
    public void AppLogsAreListedAndMarkedDonePerApp()
    {
        // At least one registered app must point at PassportBridgeHandler.ashx.
        Assert.Contains(App.GetList(), a => a.AppUrlPath == "PassportBridgeHandler.ashx");
        App.AddAppLog(new LogInfo { GetData = "action=deleteuser&username=a", PostData = "", AppId = 904, TimeSpan = "1" });
        App.AddAppLog(new LogInfo { GetData = "action=deleteuser&username=b", PostData = "", AppId = 904, TimeSpan = "2" });
        DataTable logs = App.GetAppLog(904).Tables[0];
        // Rows come back in insertion order, so "a" is first as long as 904 had no earlier pending
        // rows.
        Assert.Equal("action=deleteuser&username=a", logs.Rows[0]["getdata"]);
        string ids = string.Join(",", logs.Rows.Cast<DataRow>().Select(r => r["pkid"].ToString()));
        // The ids belong to app 904, so marking them for 905 touches nothing.
        Assert.Equal(0, App.UpdateAppLog(ids, 905));
        // The non-numeric "x" in the list does not stop the two real ids from being marked.
        Assert.Equal(2, App.UpdateAppLog(ids + ",x", 904));
        // Marked rows no longer appear in GetAppLog.
        Assert.Empty(App.GetAppLog(904).Tables[0].Rows);
    }

    [Fact]
    public void SiteUsersRegisterValidateAndDelete()
    {
        string name = "s" + Tag;
        // Register returns true on success; the randompassword stored here is read back through
        // UserData below.
        Assert.True(Site.Core.Users.Register(new Site.Model.UserInfo { username = name, password = "pw", randompassword = "r" + Tag, useremail = name + "@example.com" }));
        Assert.True(Site.Core.Users.CheckUserExist(name));
        // CheckRegName returns a message for a refused name (here empty or 51 characters) and null
        // for an acceptable one.
        Assert.NotNull(Site.Core.Users.CheckRegName(""));
        Assert.NotNull(Site.Core.Users.CheckRegName(new string('a', 51)));
        Assert.Null(Site.Core.Users.CheckRegName("x" + name));

        var provider = Site.Data.DbFactory.CreateUserProvider();
        // The MD5 format compares the 32-character hash and returns the userid, or 0 on a
        // mismatch.
        int userid = provider.ValidateUser(name, Utils.MD5("pw"), Site.Model.PasswordFormat.MD5);
        Assert.True(userid > 0);
        // The UCenter format expects the 16-character hash, so the full hash on the next line
        // gives 0.
        Assert.Equal(userid, provider.ValidateUser(name, Utils.MD5("pw", 16), Site.Model.PasswordFormat.UCenter));
        Assert.Equal(0, provider.ValidateUser(name, Utils.MD5("pw"), Site.Model.PasswordFormat.UCenter));
        Assert.Equal(1, Site.Core.Users.UpdatePassWord(name, "pw2"));
        Assert.Equal(0, provider.ValidateUser(name, Utils.MD5("pw"), Site.Model.PasswordFormat.MD5));
        // The row is read with "randompassword", a different case from the requested column, and
        // DataRow lookup falls back to a case-insensitive match.
        DataRow row = provider.UserData(name, "userid,randomPassword");
        Assert.Equal(userid, row["userid"]);
        Assert.Equal("r" + Tag, row["randompassword"]);
        // An unknown user gives null rather than an empty row.
        Assert.Null(provider.UserData("x" + name, "userid"));

        // DelOneUser takes either the numeric id or the name, and both forms are checked.
        Site.Core.Users.DelOneUser(userid);
        Assert.False(Site.Core.Users.CheckUserExist(name));
        Site.Core.Users.Register(new Site.Model.UserInfo { username = name, password = "pw", randompassword = "", useremail = "" });
        Site.Core.Users.DelOneUser(name);
        Assert.False(Site.Core.Users.CheckUserExist(name));
    }
}
