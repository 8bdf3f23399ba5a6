/*
 * Data access for registered applications and their pending log entries in Passport_app and
 * Passport_applog. GetList loads every application on each call. AddAppLog queues an entry for one
 * application with appstate 0, GetAppLog returns that application's entries still at 0, and
 * UpdateAppLog sets chosen entries to 1 so they are not returned again. Both the read and the
 * update filter on appid, so one application neither sees nor changes another's entries.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using LorvoRia.API.Model;
using LorvoRia.API.Common;

namespace LorvoRia.API.Data
{
    public class App
    {
        /// <summary>
        /// 获取所有应用
        /// </summary>
        /// <returns></returns>
        public static List<AppInfo> GetList()
        {
            List<AppInfo> list = new List<AppInfo>();
            // Ordered by appid, with no caching, so every caller reads the table afresh.
            string strSql = " SELECT appid,appname,appurl,appkey,apptype,appurlpath FROM [Passport_app] ORDER BY appid ";
            using (IDataReader dr = DbHelper.ExecuteReader(strSql))
            {
                while (dr.Read())
                {
                    list.Add(new AppInfo()
                    {
                        AppId = TypeParse.ToInt(dr["appid"]),
                        AppName = dr["appname"].ToString(),
                        AppUrl = dr["appurl"].ToString(),
                        AppKey = dr["appkey"].ToString(),
                        AppType = TypeParse.ToInt(dr["apptype"]),
                        AppUrlPath = dr["appurlpath"].ToString()
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// 获取应用未处理的日志
        /// </summary>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static DataSet GetAppLog(int appid)
        {
            // Only unprocessed entries (appstate 0) are returned, lowest pkid first, so an
            // application can handle them in the order they were added.
            string strSql = " SELECT pkid,getdata,postdata,appstate,appid,timespan FROM [Passport_applog] WHERE appid = @appid AND appstate = 0 ORDER BY pkid ";

            DbParameter[] parameters = new DbParameter[]{
                DbHelper.MakeInParam("@appid", (DbType)SqlDbType.Int, 0, appid)
            };
            return DbHelper.GetDataSet(strSql, parameters);
        }

        /// <summary>
        /// 把应用的日志标为已处理
        /// </summary>
        /// <param name="ids">日志id, 如 1,2,3</param>
        /// <param name="appid"></param>
        /// <returns>影响行数</returns>
        public static int UpdateAppLog(string ids, int appid)
        {
            List<string> names = new List<string>();
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(DbHelper.MakeInParam("@appid", (DbType)SqlDbType.Int, 0, appid));
            foreach (string id in Utils.GetStringList(ids, ","))
            {
                // Each id gets its own parameter, @id0, @id1 and so on, so the ids never enter the
                // SQL text. For example, "5,9" becomes IN (@id0,@id1).
                string name = "@id" + names.Count;
                names.Add(name);
                // Each piece is converted with TypeParse.ToInt before it is bound as an Int.
                parameters.Add(DbHelper.MakeInParam(name, (DbType)SqlDbType.Int, 0, TypeParse.ToInt(id)));
            }
            // Matching on appid as well as pkid leaves untouched any listed ids that belong to
            // another application.
            string strSql = string.Format(" UPDATE [Passport_applog] SET appstate = 1 WHERE appid = @appid AND pkid IN ({0}) ", string.Join(",", names.ToArray()));
            return DbHelper.ExecuteNonQuery(strSql, parameters.ToArray());
        }

        /// <summary>
        /// 添加应用日志
        /// </summary>
        /// <param name="loginfo"></param>
        /// <returns></returns>
        public static int AddAppLog(LogInfo loginfo)
        {
            string strSql = " INSERT INTO [Passport_applog] (getdata,postdata,appstate,appid,timespan) VALUES (@getdata,@postdata,@appstate,@appid,@timespan) ";

            DbParameter[] parameters = new DbParameter[]{
                DbHelper.MakeInParam("@getdata", (DbType)SqlDbType.NVarChar, 2000, loginfo.GetData),
                DbHelper.MakeInParam("@postdata", (DbType)SqlDbType.NVarChar, 2000, loginfo.PostData),
                DbHelper.MakeInParam("@appstate", (DbType)SqlDbType.Int, 0, loginfo.AppState),
                DbHelper.MakeInParam("@appid", (DbType)SqlDbType.Int, 0, loginfo.AppId),
                DbHelper.MakeInParam("@timespan", (DbType)SqlDbType.NVarChar, 50, loginfo.TimeSpan)
            };
            // Uses the overload with an explicit CommandType.Text and returns the number of
            // inserted rows.
            return DbHelper.ExecuteNonQuery(strSql, CommandType.Text, parameters);
        }
    }
}
