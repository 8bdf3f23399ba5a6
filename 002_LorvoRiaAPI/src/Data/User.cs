/*
 * Data access for the Passport_user table through DbHelper with parameterised SQL. It covers
 * lookups by name or email, registration, password and login-token checks, login tracking,
 * updates, deletes, renames and the UC user id. Passwords are kept as two MD5 hashes, a
 * 32-character one in userpassword and a 16-character one in userpassword16. Every password write
 * sets both, so CheckUserPass matches whichever column the op_PasswordFormat setting selects.
 * Readers are opened in using blocks, so they are closed even when a method returns from inside
 * the loop body.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using LorvoRia.API.Model;
using LorvoRia.API.Common;

namespace LorvoRia.API.Data
{
    /// <summary>
    /// Stateless. All methods are static and each call opens its own query through DbHelper.
    /// </summary>
    public class User
    {
        /// <summary>
        /// 记录是否存在
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static bool CheckExistByName(string username)
        {
            // True as soon as one row exists. Duplicate names are not counted.
            string strSql = " SELECT userid FROM [Passport_user] WHERE username = @username ";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username)//用户名
            };
            using (IDataReader dr = DbHelper.ExecuteReader(strSql, CommandType.Text, parameters))
            {
                if (dr.Read())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 记录是否存在
        /// </summary>
        /// <param name="useremail"></param>
        /// <returns></returns>
        public static bool CheckExistByEmail(string useremail)
        {
            string userid = null;
            // Same query as the two-argument overload, with the found id thrown away.
            return CheckExistByEmail(useremail, out userid);
        }

        /// <summary>
        /// 记录是否存在
        /// </summary>
        /// <param name="useremail"></param>
        /// <returns></returns>
        public static bool CheckExistByEmail(string useremail, out string userid)
        {
            // userid stays null when no row matches. If several rows share the email, the first
            // row read supplies it.
            userid = null;
            string strSql = " SELECT userid FROM [Passport_user] WHERE useremail = @useremail ";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@useremail", (DbType)SqlDbType.NVarChar, 50, useremail)//邮箱
            };
            using (IDataReader dr = DbHelper.ExecuteReader(strSql, CommandType.Text, parameters))
            {
                if (dr.Read())
                {
                    userid = dr[0].ToString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="userinfo"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static int AddUser(UserInfo userinfo,out string userid)
        {
            // The GUID is created here rather than by the database, so it can be handed back
            // through userid without a second query.
            Guid guid = Guid.NewGuid();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" INSERT INTO [Passport_user] ");
            strSql.Append("   (   ");
            // The password columns receive userinfo's values as given. This method does no
            // hashing, so callers must pass the 32- and 16-character MD5 forms themselves.
            strSql.Append(" username ,userpassword ,useremail,regip ,regdate,userid ,userpassword16,uc_userid");
            strSql.Append("  ) ");
            strSql.Append(" VALUES   ");
            strSql.Append("   (   ");
            strSql.Append(" @username ,@userpassword ,@useremail,@regip ,@regdate ,@userid ,@userpassword16,@uc_userid");
            strSql.Append("  ) ");
                
            DbParameter[] parameters = new DbParameter[]{
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, userinfo.username),//用户名

                DbHelper.MakeInParam("@userpassword", (DbType)SqlDbType.Char, 32, userinfo.userpassword),//密码
                DbHelper.MakeInParam("@userpassword16", (DbType)SqlDbType.Char, 16, userinfo.userpassword16),//密码
                    DbHelper.MakeInParam("@useremail", (DbType)SqlDbType.NVarChar, 50, userinfo.useremail),//邮箱

                DbHelper.MakeInParam("@regip", (DbType)SqlDbType.VarChar, 15, userinfo.regip),
                DbHelper.MakeInParam("@regdate", (DbType)SqlDbType.DateTime, 0, userinfo.regdate),
                DbHelper.MakeInParam("@userid", (DbType)SqlDbType.UniqueIdentifier, 0, guid),
                DbHelper.MakeInParam("@uc_userid", (DbType)SqlDbType.Int, 0, userinfo.uc_userid)

            };
            // Assigned before the insert runs. The return value is the affected-row count, 1 when
            // the insert succeeds.
            userid = guid.ToString();
            return DbHelper.ExecuteNonQuery(strSql.ToString(), CommandType.Text, parameters);
        }

        /// <summary>
        /// 检测密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool CheckUserPass(string username,string password)
        {
            string userid = null;
            string usermail = null;
            return CheckUserPass(username, password, out userid, out usermail);
        }

        /// <summary>
        /// 检测密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool CheckUserPass(string username, string password, out string userid, out string usermail)
        {
            userid = null;
            usermail = null;
            // By default the 32-character MD5 of the password is compared with userpassword.
            string pwd = "userpassword";
            string password16 = Utils.MD5(password);
            // When op_PasswordFormat is exactly "MD5OLD", the 16-character MD5 is compared with
            // userpassword16 instead. The variable name password16 is kept in both cases.
            if (WebConfig.GetAppSetting("op_PasswordFormat") == "MD5OLD")
            {
                pwd = "userpassword16";
                password16 = Utils.MD5(password,16);//按16位验证
            }

            // The formatted column name is always one of the two literals set above, never caller
            // text.
            string strSql = string.Format( " SELECT userpassword,userid,useremail FROM [Passport_user] WHERE username = @username AND {0} = @userpassword ",pwd);

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username),//用户名
                DbHelper.MakeInParam("@userpassword", (DbType)SqlDbType.Char, 0, password16)//密码
            };
            using (IDataReader dr = DbHelper.ExecuteReader(strSql, CommandType.Text, parameters))
            {
                if (dr.Read())
                {
                    // Indexes 1 and 2 follow the SELECT list, userid then useremail. Index 0,
                    // userpassword, is read but not copied.
                    userid = dr[1].ToString();
                    usermail = dr[2].ToString();
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// 检测是否已经登陆
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="userinfo"></param>
        /// <returns></returns>
        public static bool CheckLogined(string username, string password,out UserInfo userinfo)
        {
            // userinfo is never null on return. When no row matches it is an empty UserInfo and
            // the method returns false.
            userinfo = new UserInfo();
            // Matches the randompassword column, not the stored hashes, and compares the password
            // argument as passed, without hashing it.
            string strSql = " SELECT * FROM [Passport_user] WHERE username = @username AND randompassword = @password ";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username),//用户名
                DbHelper.MakeInParam("@password", (DbType)SqlDbType.Char, 32, password)//密码
            };
            using (IDataReader dr = DbHelper.ExecuteReader(strSql, CommandType.Text, parameters))
            {
                if (dr.Read())
                {
                    // Throws if the userid column does not parse as a GUID.
                    userinfo.userid = new Guid(dr["userid"].ToString());
                    userinfo.username = dr["username"].ToString();
                    userinfo.userpassword = dr["userpassword"].ToString();
                    userinfo.useremail = dr["useremail"].ToString();

                    // A NULL lastlogintime becomes DateTime.MinValue through TypeParse, so a user
                    // who never logged in still loads.
                    userinfo.lastlogin = TypeParse.ToDateTime(dr["lastlogintime"]);
                    userinfo.regdate = TypeParse.ToDateTime(dr["regdate"]);
                    userinfo.regip = dr["regip"].ToString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 更新登陆信息
        /// </summary>
        /// <param name="userid"></param>
        public static void UpdateLogin(string userid)
        {
            // The time comes from the database server clock via getdate(), while the IP comes from
            // the current request.
            string strSql = " UPDATE  [Passport_user] SET lastlogintime = getdate() ,lastloginip=@lastloginip WHERE userid = @userid";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@lastloginip", (DbType)SqlDbType.NVarChar, 50, RequestUtils.GetIp()),//lastloginip                
                DbHelper.MakeInParam("@userid", (DbType)SqlDbType.UniqueIdentifier, 0, new Guid(userid))//用户id
            };
            DbHelper.ExecuteNonQuery(strSql,CommandType.Text, parameters);
        }

        /// <summary>
        /// 更新密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static int UpdatePass(string username,string password)
        {
            // Both hash lengths are refreshed together, so a login check in either MD5 mode
            // matches the new password.
            string password_md5_32 = Utils.MD5(password);
            string password_md5_16 = Utils.MD5(password, 16);
            string strSql = " UPDATE  [Passport_user] SET userpassword = @password , userpassword16 = @password16 WHERE username = @username";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username),//用户名
                
                DbHelper.MakeInParam("@password", (DbType)SqlDbType.Char, 32, password_md5_32),//密码
                DbHelper.MakeInParam("@password16", (DbType)SqlDbType.Char, 16, password_md5_16)//密码
            };
            // Returns the affected-row count. It is 0 when no user has that name, and the method
            // does not throw in that case.
            return DbHelper.ExecuteNonQuery(strSql, CommandType.Text, parameters);
        }

        /// <summary>
        /// 更新邮箱
        /// </summary>
        /// <param name="username"></param>
        /// <param name="mail"></param>
        /// <returns></returns>
        public static int UpdateMail(string username,string mail)
        {
           // Changes only the email column, leaving both password hashes untouched.
           StringBuilder strSql = new StringBuilder();
            strSql.Append(" UPDATE [Passport_user] ");
            strSql.Append("   SET  ");
            strSql.Append("  useremail=@useremail ");
            strSql.Append("  WHERE username = @username ");

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username",  (DbType)SqlDbType.NVarChar, 50, username),                
                DbHelper.MakeInParam("@useremail", (DbType)SqlDbType.NVarChar, 50, mail)//邮箱
            };
            return DbHelper.ExecuteNonQuery(strSql.ToString(), CommandType.Text, parameters);
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="mail"></param>
        /// <returns></returns>
        public static int UpdateUser(string username, string password, string mail)
        {
            // Combines UpdatePass and UpdateMail in one statement, hashing the password both ways
            // as UpdatePass does.
            string password_md5_32 = Utils.MD5(password);
            string password_md5_16 = Utils.MD5(password, 16);
            
            string strSql = " UPDATE  [Passport_user] SET userpassword = @password , userpassword16 = @password16 ,useremail=@useremail WHERE username = @username";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username),//用户名
                
                DbHelper.MakeInParam("@password", (DbType)SqlDbType.Char, 32, password_md5_32),//密码
                DbHelper.MakeInParam("@password16", (DbType)SqlDbType.Char, 16, password_md5_16),//密码
                DbHelper.MakeInParam("@useremail", (DbType)SqlDbType.NVarChar, 50, mail)//邮箱
            };
            return DbHelper.ExecuteNonQuery(strSql, CommandType.Text, parameters);
        }

        /// <summary>
        /// 删除用户-username
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static int DeleteUser(string username)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" DELETE FROM  [Passport_user] ");
            strSql.Append(" WHERE username = @username ");

            DbParameter[] parameters = new DbParameter[]{
                DbHelper.MakeInParam("@username", (DbType)SqlDbType.NVarChar, 50, username)
            };

            return DbHelper.ExecuteNonQuery(strSql.ToString(), CommandType.Text, parameters);
        }

        /// <summary>
        /// 删除用户  userid
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static int DeleteUser(Guid userid)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" DELETE FROM  [Passport_user] ");
            strSql.Append(" WHERE userid = @userid ");

            DbParameter[] parameters = new DbParameter[]{
                DbHelper.MakeInParam("@userid", (DbType)SqlDbType.UniqueIdentifier, 0, userid)
            };

            return DbHelper.ExecuteNonQuery(strSql.ToString(), CommandType.Text, parameters);
        }

        /// <summary>
        /// 修改用户名
        /// </summary>
        /// <param name="oldname"></param>
        /// <param name="newname"></param>
        /// <returns></returns>
        public static int RenameUserName(string oldname,string newname)
        {
            // Rows are matched by the old name only. The count returned is 0 when oldname does not
            // exist.
            string strSql = " UPDATE  [Passport_user] SET username = @newname WHERE username = @oldname";

            DbParameter[] parameters = new DbParameter[]{ 
                DbHelper.MakeInParam("@oldname", (DbType)SqlDbType.NVarChar, 50,oldname),//用户名
                DbHelper.MakeInParam("@newname", (DbType)SqlDbType.NVarChar, 50, newname)//用户名
            };
            return DbHelper.ExecuteNonQuery(strSql, CommandType.Text, parameters);
        }

        public static int GetUCid(string username)
        {
            // Returns 0 both when no row is found and when uc_userid is NULL. ExecuteScalar's null
            // and DBNull both fall back to 0 through TypeParse.ToInt.
            return TypeParse.ToInt(DbHelper.ExecuteScalar("SELECT uc_userid FROM [passport_user] WHERE username = @username ", 
                        new DbParameter[] { DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar, 50,username) }));
        }


    }
}
