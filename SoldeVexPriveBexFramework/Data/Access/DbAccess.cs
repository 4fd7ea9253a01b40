using System.Collections.Generic;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// Runs a statement on a connection of its own, outside any transaction.
    /// </summary>
    public class DbAccess
    {
        private readonly DbInstance instance;

        public DbAccess(string databaseType, string server, string database, string user, string password)
        {
            instance = new DbInstance(databaseType, server, database, user, password);
        }

        public List<Dictionary<string, object>> ExecuteToDictionary(DbParameter[] values, ref DbParameter[] returns, string sql, ref string strSql)
        {
            return instance.Query(sql);
        }
    }
}
