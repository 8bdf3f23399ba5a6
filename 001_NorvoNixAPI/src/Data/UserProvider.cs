/*
 * Reads site-user rows from ob_user. ValidateUser compares the stored password hash with one the
 * caller has already hashed and returns the user id. UserData fetches chosen columns for one user
 * as a DataRow. Both find the user by username through a parameterized query.
 */
using System;
using System.Data;
using System.Data.Common;
using LorvoRia.API.Common;
using NorvoNix.Model;

namespace NorvoNix.Data
{
    /// <summary>
    /// 站点用户数据(ob_user)
    /// </summary>
    public class UserProvider
    {
        /// <summary>
        /// 验证用户密码
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">按format加密过的密码</param>
        /// <param name="format">加密方式</param>
        /// <returns>成功返回userid, 否则返回0</returns>
        public int ValidateUser(string username, string password, PasswordFormat format)
        {
            string sql = "SELECT userid,password FROM ob_user WHERE username = @username";
            DbParameter[] parms = {
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                 };
            using (IDataReader dr = DbHelper.ExecuteReader(sql, parms))
            {
                if (dr.Read())
                {
                    string md5 = dr["password"].ToString();
                    // For PasswordFormat.UCenter, only the 16 characters starting at index 8 of
                    // the stored hash are compared. This is the same slice Utils.MD5(str, 16)
                    // returns, so the caller must pass a 16-character hash in that case.
                    if (format == PasswordFormat.UCenter) md5 = md5.Substring(8, 16);
                    // Case is ignored, so upper- and lower-case hex match. A wrong password and an
                    // unknown user both fall through to 0.
                    if (string.Equals(md5, password, StringComparison.OrdinalIgnoreCase))
                        return TypeParse.ToInt(dr["userid"]);
                }
            }
            return 0;
        }

        /// <summary>
        /// 获取用户的指定字段
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="fields">字段, 如 userid,randompassword</param>
        /// <returns>不存在返回null</returns>
        public DataRow UserData(string username, string fields)
        {
            // fields is placed into the SQL text exactly as written, so it must be a column list
            // such as userid,randompassword.
            string sql = string.Format("SELECT {0} FROM ob_user WHERE username = @username", fields);
            DbParameter[] parms = {
                DbHelper.MakeInParam("@username",(DbType)SqlDbType.NVarChar,50,username)
                                 };
            DataTable dt = DbHelper.GetDataSet(sql, parms).Tables[0];
            // Only the first matching row is returned; no match gives null.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }
    }
}
