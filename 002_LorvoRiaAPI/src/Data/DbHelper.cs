/*
 * Static data-access helper that runs SQL through the provider factory supplied by DbProvider,
 * which is the SqlClient factory. Nearly every public method is a short overload that fills in the
 * shared ConnectionString and a null transaction, then passes to one full overload. That overload
 * opens its own connection, hands the command to PrepareCommand and executes it. PrepareCommand is
 * the single place where parameter values are normalised. Database errors are rethrown as plain
 * Exception carrying only the message, and the helpers at the end build parameters through
 * DbProvider.MakeParam.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;


namespace LorvoRia.API.Data
{
	public class DbHelper
	{
        /// <summary>
        /// Null means "use WebConfig.DefaultConnectionString". Because the field is static, a value
        /// set here applies to every later call in the process until it is set back to null.
        /// </summary>
        private static string _connectionString = null;

		public static string ConnectionString
        {
            get { return _connectionString == null ? LorvoRia.API.Common.WebConfig.DefaultConnectionString : _connectionString; }
            set { _connectionString = value; }
        }

        public static DbProvider Provider
        {
            // A new DbProvider is built on each access; it holds no fields, so every caller gets
            // the same factory and the same identity query.
            get { return new DbProvider(); }
        }

        public static System.Data.Common.DbProviderFactory Factory
        {
            get { return Provider.Instance(); }
        }

        #region PrepareCommand

        /// <summary>
        /// Shared preparation step that must run before each Execute call on a command. It opens
        /// the connection if needed, binds the command to the connection or the transaction, and
        /// attaches the parameters after normalising their values.
        /// </summary>
        private static void  PrepareCommand(System.Data.Common.DbCommand cmd, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans, string cmdText, CommandType cmdType, System.Data.Common.DbParameter[] cmdParms)
        {

            // An already open connection is left as it is, so ExecuteSqlTran can pass the same
            // connection for each statement.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            // With a transaction the command runs on the transaction's own connection, so the conn
            // argument is then only opened and not used.
            cmd.Connection = trans == null ? conn : trans.Connection;
            cmd.CommandText = cmdText;

            if (trans != null)
                cmd.Transaction = trans;

            cmd.CommandType = cmdType;


            if (cmdParms != null)
            {
                foreach (System.Data.Common.DbParameter parm in cmdParms)
                {
                    // Null entries in the array are skipped, so a caller may leave gaps in it.
                    if (null == parm)
                    {
                        continue;
                    }

                    // A DateTime parameter whose value is null or DateTime.MinValue gets the
                    // current local time, whatever its direction; e.g. an unset DateTime field
                    // holding MinValue is stored as now.
                    if (parm.DbType == DbType.DateTime)
                    {
                        if (parm.Value == null || parm.Value is DateTime && (DateTime)(parm.Value) == DateTime.MinValue)
                            parm.Value = DateTime.Now;
                    }

                    // Input and InputOutput parameters with a null value are sent as DBNull;
                    // Output and ReturnValue parameters keep their value.
                    if ((parm.Direction == ParameterDirection.InputOutput || parm.Direction == ParameterDirection.Input) && parm.Value == null)
                        parm.Value = DBNull.Value;

                    // The caller's parameter object itself is attached. SqlClient refuses a
                    // parameter that already belongs to another command's collection, so callers
                    // clear the collection after execution before the same objects can be reused.
                    cmd.Parameters.Add(parm);
                }
            }
        }
        #endregion

		#region SQLTran

		/// <summary>
		/// 执行多条SQL语句，实现数据库事务。
		/// </summary>
		/// <param name="SQLStringList">多条SQL语句</param>		
        public static void ExecuteSqlTran(List<string> SQLStringList)
        {
            // Runs every statement on one connection inside one transaction: either all are
            // committed, or on a database error all are rolled back.
            using (System.Data.Common.DbConnection conn = Factory.CreateConnection())
            {
                conn.ConnectionString = ConnectionString;
                conn.Open();
                using (System.Data.Common.DbTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        // One command object serves all statements; PrepareCommand rebinds its
                        // text and transaction each time.
                        System.Data.Common.DbCommand cmd = Factory.CreateCommand();
                        for (int n = 0; n < SQLStringList.Count; n++)
                        {
                            string strsql = SQLStringList[n];
                            // Statements whose trimmed text is one character or less, e.g. "" or
                            // ";", are skipped and not sent.
                            if (strsql.Trim().Length > 1)
                            {
                                PrepareCommand(cmd, conn, trans, strsql, CommandType.Text, null);
                                cmd.ExecuteNonQuery();
                                // Clearing after each statement leaves the reused command empty
                                // for the next one.
                                cmd.Parameters.Clear();
                            }
                        }
                        // Commit runs only after the last statement has succeeded.
                        trans.Commit();
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        // Only DbException triggers the explicit rollback, and the rethrow is a
                        // plain Exception with the database message, so callers cannot catch
                        // DbException from here. Any other exception propagates with the
                        // transaction uncommitted when it is disposed.
                        trans.Rollback();
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">多条SQL语句</param>
        /// <param name="cmdParms">参数</param>
        public static void ExecuteSqlTran(List<string> SQLStringList, System.Data.Common.DbParameter[] cmdParms)
        {
            // Same as the list overload, but the single cmdParms array is attached to every
            // statement, so each statement may use any of those parameter names.
            using (System.Data.Common.DbConnection conn = Factory.CreateConnection())
            {
                conn.ConnectionString = ConnectionString;
                conn.Open();
                using (System.Data.Common.DbTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        System.Data.Common.DbCommand cmd = Factory.CreateCommand();
                        for (int n = 0; n < SQLStringList.Count; n++)
                        {
                            string strsql = SQLStringList[n];
                            if (strsql.Trim().Length > 1)
                            {
                                PrepareCommand(cmd, conn, trans, strsql, CommandType.Text, cmdParms);
                                cmd.ExecuteNonQuery();
                                // Clearing detaches the shared parameters so that PrepareCommand
                                // can attach the same objects to the next statement.
                                cmd.Parameters.Clear();
                            }
                        }
                        trans.Commit();
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        trans.Rollback();
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">多条SQL语句</param>		
        public static void ExecuteSqlTran(Dictionary<string, System.Data.Common.DbParameter[]> SQLStringList)
        {
            // Each dictionary key is a statement and its value is that statement's own parameters.
            // Keys are unique, so the same SQL text can appear only once per call, and no
            // empty-statement check is made here.
            using (System.Data.Common.DbConnection conn = Factory.CreateConnection())
            {
                conn.ConnectionString = ConnectionString;
                conn.Open();
                using (System.Data.Common.DbTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        System.Data.Common.DbCommand cmd = Factory.CreateCommand();
                        foreach (KeyValuePair<string, System.Data.Common.DbParameter[]> myDE in SQLStringList)
                        {
                            PrepareCommand(cmd, conn, trans, myDE.Key, CommandType.Text, myDE.Value);
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();
                        }
                        trans.Commit();
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        trans.Rollback();
                        throw new Exception(e.Message);
                    }
                }
            }
        }
        

		#endregion

        #region ExecuteSql
        /// <summary>
        /// 执行一条SQL语句,带参数
		/// </summary>
		/// <param name="SQLString">SQL语句</param>
		/// <returns>影响的记录数</returns>
        public static int ExecuteSql(string SQLString, object content)
        {
            // SqlDbType.NText is cast to DbType only to fit the DbType-typed signature;
            // DbProvider.MakeParam casts the number back to SqlDbType, so the parameter really is
            // NText.
            return ExecuteSql(SQLString, content, (DbType)SqlDbType.NText);
        }

        public static int ExecuteSql(string SQLString, object[] contents)
        {
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = ConnectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    int i = 0;
                    foreach (object content in contents)
                    {
                        // Size 0 makes DbProvider.MakeParam use the constructor without a size.
                        System.Data.Common.DbParameter myParameter = MakeInParam("@content" + i, (DbType)SqlDbType.NText, 0, content);
                        myParameter.Value = content;
                        cmd.Parameters.Add(myParameter);
                        i++;
                    }
                    try
                    {
                        // CommandType is left at its default, Text.
                        cmd.Connection = connection;
                        cmd.CommandText = SQLString;
                        int rows = cmd.ExecuteNonQuery();
                        return rows;
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        public static int ExecuteSql(string SQLString, object content, DbType dbtype)
        {
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = ConnectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    System.Data.Common.DbParameter myParameter = MakeInParam("@content", dbtype, 0, content);
                    myParameter.Value = content;
                    cmd.Parameters.Add(myParameter);
                    try
                    {
                        cmd.Connection = connection;
                        cmd.CommandText = SQLString;
                        int rows = cmd.ExecuteNonQuery();
                        return rows;
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }
        #endregion

        #region ExecuteNonQuery

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(string commandText)
        {
            // Plain SQL text with no parameters and no transaction; returns the affected row
            // count.
            return ExecuteNonQuery(ConnectionString, null, commandText, CommandType.Text, null);
        }

        /// <summary>
        /// Also returns through id the identity value produced by the statement (see the full
        /// overload that takes id).
        /// </summary>
        public static int ExecuteNonQuery(out int id, string commandText)
        {
            return ExecuteNonQuery(out id, ConnectionString, null, commandText, CommandType.Text, null);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">SQL 类型</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(string commandText, CommandType commandType)
        {
            return ExecuteNonQuery(ConnectionString, null, commandText, commandType, null);
        }

        public static int ExecuteNonQuery(out int id, string commandText, CommandType commandType)
        {
            return ExecuteNonQuery(out id, ConnectionString, null, commandText, commandType, null);
        }
        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteNonQuery(ConnectionString, null, commandText, commandType, cmdParms);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(string commandText, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteNonQuery(ConnectionString, null, commandText, CommandType.Text, cmdParms);
        }

        /// <summary>
        /// 执行SQL(事务)
        /// </summary>
        /// <param name="trans">事务</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteNonQuery(ConnectionString, trans, commandText, commandType, cmdParms);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int  ExecuteNonQuery(out int id, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteNonQuery(out id, ConnectionString, null, commandText, commandType, cmdParms);
        }

        /// <summary>
        /// 执行SQL(事务)
        /// </summary>
        /// <param name="trans">事务</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(out int id, System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteNonQuery(out id, ConnectionString, trans, commandText, commandType, cmdParms);
        }

        /// <summary>
        /// 执行SQL(事务)
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="trans">事务</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(string connectionString, System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            // Full overload that the overloads above delegate to. It opens a fresh connection per
            // call and returns ExecuteNonQuery's count, which is -1 for statements that report no
            // rows, such as a SELECT. With a transaction the command runs on the transaction's
            // connection, so the connection opened here is left unused.
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, trans, commandText, commandType, cmdParms);
                        int val = cmd.ExecuteNonQuery();
                        // Clearing frees the caller's parameter objects so they can be attached in
                        // another call.
                        cmd.Parameters.Clear();
                        return val;
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 执行SQL(事务)
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="trans">事务</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(out int id, string connectionString, System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            // Like the previous overload, but after the statement it reads the last identity value
            // using the same command and connection.
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, trans, commandText, commandType, cmdParms);
                        int val = cmd.ExecuteNonQuery();
                        // The parameters are cleared first so that the identity query runs with
                        // none attached.
                        cmd.Parameters.Clear();
                        // @@IDENTITY is scoped to the session, so it has to be read on this same
                        // connection right after the statement; it is NULL when the session has
                        // generated no identity.
                        cmd.CommandText = Provider.SelectIdentity();
                        cmd.CommandType = CommandType.Text;
                        object IdData = cmd.ExecuteScalar();
                        // NULL gives 0; otherwise the value's text is parsed, e.g. an insert that
                        // produced identity 42 yields id = 42. A value outside the int range makes
                        // int.Parse throw, and the DbException handler does not catch that.
                        if (IdData == DBNull.Value) id = 0; else id = int.Parse(IdData.ToString());
                        return val;
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }
        #endregion

        #region Exists
        /// <summary>
        /// 判断是否存在某表的某个字段的值
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static bool Exists(string strSql)
        {
            // True when the query returns at least one row. Disposing the reader also closes its
            // connection, because ExecuteReader opened it with CommandBehavior.CloseConnection.
            using (System.Data.IDataReader IReader = ExecuteReader(strSql))
            {
                if (IReader.Read())
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// 判断是否存在某表的某个字段的值
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static bool Exists(string strSql, params System.Data.Common.DbParameter[] parameters)
        {
            using (System.Data.IDataReader IReader = ExecuteReader(strSql, CommandType.Text, parameters))
            {
                if (IReader.Read())
                { return true; }
            }
            return false;
        }
        #endregion

        #region ExecuteReader
        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <returns>DataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string commandText)
        {
            // The reader overloads use the shared connection string; the caller owns the returned
            // reader and must dispose it to release the connection.
            return ExecuteReader(ConnectionString, null, commandText, CommandType.Text, null);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <returns>DataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string commandText, CommandType commandType)
        {
            return ExecuteReader(ConnectionString, null, commandText, commandType, null);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteReader(ConnectionString, null, commandText, commandType, cmdParms);
        }
        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string commandText, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteReader(ConnectionString, null, commandText, CommandType.Text, cmdParms);
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="trans">事务, 如无则为null</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string connectionString, System.Data.Common.DbTransaction trans,
            string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            // The connection is not in a using block because the returned reader still needs it
            // open; it is released when the reader closes.
            System.Data.Common.DbConnection connection = Factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
            {
                try
                {
                    PrepareCommand(cmd, connection, trans, commandText, commandType, cmdParms);
                    // Without a transaction, CloseConnection ties this connection's lifetime to
                    // the reader. With one, the command ran on the transaction's connection, so
                    // the connection opened here is closed at once and the transaction's
                    // connection stays open.
                    System.Data.Common.DbDataReader reader = cmd.ExecuteReader(trans == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                    if (trans != null) connection.Close();
                    return reader;
                }
                catch (System.Data.Common.DbException e)
                {
                    connection.Close();
                    throw new Exception(e.Message);
                }
                catch
                {
                    // Any other exception also closes the connection and is then rethrown
                    // unchanged.
                    connection.Close();
                    throw;
                }
            }
        }
        #endregion

        #region ExecuteScalar
        /// <summary>
        /// 执行SQL返回第一行第一列的值
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <returns></returns>
        public static object ExecuteScalar(string commandText)
        {
            // Returns the first column of the first row, null when there are no rows, or
            // DBNull.Value for a database NULL, so callers must handle all three.
            return ExecuteScalar(ConnectionString, null, commandText, CommandType.Text, null);
        }

        /// <summary>
        /// 执行SQL返回第一行第一列的值
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <returns></returns>
        public static object ExecuteScalar(string commandText, CommandType commandType)
        {
            return ExecuteScalar(ConnectionString, null, commandText, commandType, null);
        }

        /// <summary>
        /// 执行SQL返回第一行第一列的值
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <param name="cmdParms">参数</param>
        /// <returns></returns>
        public static object ExecuteScalar(string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteScalar(ConnectionString, null, commandText, commandType, cmdParms);
        }

        /// <summary>
        /// 执行SQL返回第一行第一列的值
        /// </summary>
        /// <param name="commandText">SQL command</param>
        /// <param name="cmdParms">参数</param>
        /// <returns></returns>
        public static object ExecuteScalar(string commandText, params System.Data.Common.DbParameter[] cmdParms)
        {
            return ExecuteScalar(ConnectionString, null, commandText, CommandType.Text, cmdParms);
        }

        /// <summary>
        /// 执行SQL返回第一行第一列的值
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="trans">事务</param>
        /// <param name="commandText">SQL command</param>
        /// <param name="commandType">执行命令的类型 (存储过程, 文本, 其它.)</param>
        /// <param name="cmdParms">参数</param>
        /// <returns></returns>
        public static object ExecuteScalar(string connectionString, System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            // Full overload: opens its own connection per call; with a transaction the command
            // runs on the transaction's connection instead (see PrepareCommand).
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, trans, commandText, commandType, cmdParms);
                        return cmd.ExecuteScalar();
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }
        #endregion

        #region GetDataSet
        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(string commandText)
        {
            // Reads every result set into one DataSet, one table per result set named Table,
            // Table1 and so on, so the connection is released before the data is used.
            return GetDataSet(ConnectionString, null, commandText, CommandType.Text, null);
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(string commandText, CommandType commandType)
        {
            return GetDataSet(ConnectionString, null, commandText, commandType, null);
        }
        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            return GetDataSet(ConnectionString, null, commandText, commandType, cmdParms);
        }
        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="cmdParms"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(string commandText, params System.Data.Common.DbParameter[] cmdParms)
        {
            return GetDataSet(ConnectionString, null, commandText, CommandType.Text, cmdParms);
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="trans"></param>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="cmdParms"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(string connectionString, System.Data.Common.DbTransaction trans, string commandText, CommandType commandType, params System.Data.Common.DbParameter[] cmdParms)
        {
            using (System.Data.Common.DbConnection connection = Factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (System.Data.Common.DbCommand cmd = Factory.CreateCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, trans, commandText, commandType, cmdParms);
                        using (System.Data.Common.DbDataAdapter odda = Factory.CreateDataAdapter())
                        {
                            odda.SelectCommand = cmd;
                            DataSet ds = new DataSet();
                            // The connection is already open, so Fill leaves it open; the using
                            // block closes it once the method returns.
                            odda.Fill(ds);
                            cmd.Parameters.Clear();
                            return ds;

                        }
                    }
                    catch (System.Data.Common.DbException e)
                    {
                        connection.Close();
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        #endregion


        #region 生成几种常用类型参数

        /// <summary>
        /// Input parameter; a Size of 0 means no explicit size.
        /// </summary>
        public static System.Data.Common.DbParameter MakeInParam(string ParamName, DbType DbType, int Size, object Value)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }

        /// <summary>
        /// Input parameter with a null value, which PrepareCommand later sends as DBNull.
        /// </summary>
        public static System.Data.Common.DbParameter MakeInParam(string ParamName, DbType DbType)
        {
            return MakeParam(ParamName, DbType, 0, ParameterDirection.Input, null);
        }

        /// <summary>
        /// Output parameter with no value set; after execution the database's value is read from
        /// the parameter's Value.
        /// </summary>
        public static System.Data.Common.DbParameter MakeOutParam(string ParamName, DbType DbType, int Size)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Output, null);
        }

        /// <summary>
        /// Single builder behind the helpers above. The DbType is passed to DbProvider.MakeParam,
        /// which reads its integer value as a SqlDbType, so callers here pass SqlDbType values cast
        /// to DbType, as ExecuteSql does with NText.
        /// </summary>
        public static System.Data.Common.DbParameter MakeParam(string ParamName, DbType DbType, int Size, ParameterDirection Direction, object Value)
        {
            System.Data.Common.DbParameter param;
            param = Provider.MakeParam(ParamName, DbType, Size);
            param.Direction = Direction;
            // Value is assigned in every case except an Output parameter with no value, so an
            // Input parameter may hold null until PrepareCommand replaces it.
            if (!(Direction == ParameterDirection.Output && Value == null))
                param.Value = Value;
            return param;
        }

        #endregion

	}
}
