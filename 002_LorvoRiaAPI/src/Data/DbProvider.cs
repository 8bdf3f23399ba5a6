/*
 * Supplies the SQL Server specifics used by DbHelper: the SqlClient factory, the identity query
 * that is run after a statement, and SqlParameter construction.
 */
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;

namespace LorvoRia.API.Data
{
    // the DbProvider wraps access to the specific database-provider
    public class DbProvider
    {
        // return the provider-specific factory
        public DbProviderFactory Instance()
        {
            // SqlClientFactory.Instance is a shared singleton, so repeated calls return the same
            // factory.
            return SqlClientFactory.Instance;
        }

        //Return the statement to retrieve an identity value
        public string SelectIdentity()
        {
            return "SELECT @@IDENTITY";
        }

        // create provider-specific parameter
        public DbParameter MakeParam(string ParamName, DbType DbType, int Size)
        {
            SqlParameter param;
            // A Size of 0 or below uses the constructor without a size; either way the DbType is
            // read as a SqlDbType by its integer value.
            if (Size > 0)
                param = new SqlParameter(ParamName, (SqlDbType)DbType, Size);
            else
                param = new SqlParameter(ParamName, (SqlDbType)DbType);

            return param;
        }
    }
}
