/*
 * Static operations on the ob_user table for site users: registering, checking whether a name is
 * taken, checking name length, deleting by name or id, changing the password, and writing the
 * login cookie. Every query goes through DbHelper with typed parameters, so no value is placed
 * into the SQL text. Register and UpdatePassWord both hash the plain password with Utils.MD5, so
 * stored passwords are always 32 lowercase hex characters and must be compared in that form.
 * SaveCookie does not touch the database, and it puts the random password into the cookie, not the
 * real one.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Web;
using LorvoRia.API.Common;
using NorvoNix.Data;
using NorvoNix.Model;

namespace NorvoNix.Core
{
    /// <summary>
    /// 站点用户操作
    /// </summary>
    public class Users
    {
        /// <summary>
        /// 注册用户, 保存明文密码的MD5
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static bool Register(UserInfo user)
        {
            // Only the password is hashed here; randompassword and useremail are written as given,
            // and randompassword goes into a Char(32) column.
            string sql = "INSERT INTO ob_user (username,password,randompassword,useremail) VALUES (@username,@password,@randompassword,@useremail)";
            DbParameter[] parms = {
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,user.username),
                DbHelper.MakeInParam("@password",(DbType)SqlDbType.Char,32,Utils.MD5(user.password)),
                DbHelper.MakeInParam("@randompassword",(DbType)SqlDbType.Char,32,user.randompassword),
                DbHelper.MakeInParam("@useremail",(DbType)SqlDbType.NVarChar,50,user.useremail)
                                 };
            // Reports success only when the insert affected at least one row.
            return DbHelper.ExecuteNonQuery(sql, parms) > 0;
        }

        /// <summary>
        /// 用户名是否已存在
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static bool CheckUserExist(string username)
        {
            DbParameter[] parms = {
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                 };
            // True when any row has this exact username.
            return DbHelper.Exists("SELECT userid FROM ob_user WHERE username = @username", parms);
        }

        /// <summary>
        /// 检查用户名是否可以注册
        /// </summary>
        /// <param name="username"></param>
        /// <returns>可以注册返回null, 否则返回提示信息</returns>
        public static string CheckRegName(string username)
        {
            // Null and empty both count as missing, but a name made only of spaces passes this
            // check.
            if (string.IsNullOrEmpty(username))
                return "用户名不能为空！";
            // The 50 limit matches the NVarChar(50) size used for the username parameter in every
            // query in this file.
            if (username.Length > 50)
                return "用户名不能超过50个字符！";
            // Null means the name is acceptable. This method never reads the database, so callers
            // must still use CheckUserExist to catch duplicates.
            return null;
        }

        /// <summary>
        /// 删除用户, 根据用户名称
        /// </summary>
        /// <param name="username"></param>
        public static void DelOneUser(string username)
        {
            DbParameter[] parms = {
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                 };
            // Nothing is returned, so a name that matches no row gives no signal to the caller.
            DbHelper.ExecuteNonQuery("DELETE FROM ob_user WHERE username = @username", parms);
        }

        /// <summary>
        /// 删除用户, 根据用户ID
        /// </summary>
        /// <param name="userid"></param>
        public static void DelOneUser(int userid)
        {
            DbParameter[] parms = {
                DbHelper.MakeInParam("@userid",(DbType)SqlDbType.Int,0,userid)
                                 };
            // Size 0 is passed for Int parameters, where a length has no meaning.
            DbHelper.ExecuteNonQuery("DELETE FROM ob_user WHERE userid = @userid", parms);
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password">明文密码</param>
        /// <returns>影响行数</returns>
        public static int UpdatePassWord(string username, string password)
        {
            DbParameter[] parms = {
                DbHelper.MakeInParam("@password",(DbType)SqlDbType.Char,32,Utils.MD5(password)),
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                 };
            // Returns the affected row count, so 0 tells the caller that no user has that name.
            return DbHelper.ExecuteNonQuery("UPDATE ob_user SET password = @password WHERE username = @username", parms);
        }

        /// <summary>
        /// 写入登陆Cookie
        /// </summary>
        /// <param name="userid">用户ID</param>
        /// <param name="username">用户名</param>
        /// <param name="randompassword">随机密码</param>
        /// <param name="savecookie">保存天数, 0为浏览器进程</param>
        /// <param name="extend">暂未使用</param>
        public static void SaveCookie(string userid, string username, string randompassword, string savecookie, string extend)
        {
            HttpCookie cookie = NorvoNix.Common.Cookies.httpCookie("userlogin");
            cookie.Values["userid"] = userid;
            cookie.Values["username"] = username;
            cookie.Values["password"] = randompassword;
            // A day count of 0 or below leaves Expires unset, which gives a cookie that lasts only
            // for the browser process. For example, "7" makes the cookie expire seven days from
            // now.
            int days = TypeParse.ToInt(savecookie);
            if (days > 0)
                cookie.Expires = DateTime.Now.AddDays(days);
            NorvoNix.Common.Cookies.Add(cookie);
        }
    }
}
