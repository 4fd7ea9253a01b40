using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using Xunit;

// The tests share one database; each uses employees of its own, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeVex.PriveBex.Tests
{
    /// <summary>
    /// Seeds and reads the database of the config file directly, with parameters @p0, @p1, ...
    /// </summary>
    static class Db
    {
        public static readonly string Token = "token-tester";

        static Db()
        {
            Run("DELETE FROM PCMUSERTOKEN WHERE Token = @p0", Token);
            Run("INSERT INTO PCMUSERTOKEN VALUES (@p0, 'tester', 'EN')", Token);
        }

        public static void Run(string sql, params object[] values)
        {
            ((DatabaseBase)DatabaseFactory.Create()).Database.Execute(sql, values);
        }

        public static List<Dictionary<string, object>> Rows(string sql, params object[] values)
        {
            return ((DatabaseBase)DatabaseFactory.Create()).Database.Query(sql, values);
        }

        /// <summary>
        /// The employee's rows of a table, in key order.
        /// </summary>
        public static List<Dictionary<string, object>> Stored(string table, string employee)
        {
            return Rows("SELECT * FROM " + table + " WHERE EmployeeID = @p0 ORDER BY 2, 3", employee);
        }

        public static Dictionary<string, object> Row(params object[] pairs)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        public static List<decimal> Column(object json, string name)
        {
            return JArray.Parse((string)json).Select(r => (decimal)r[name]).ToList();
        }
    }
}
