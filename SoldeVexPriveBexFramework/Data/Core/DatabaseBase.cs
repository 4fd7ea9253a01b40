/*
 * Builds SELECT statements from a table name, column expressions and ANDed WhereClause conditions,
 * and runs them on the DbInstance, which binds the values as @p0, @p1 and so on. Table structure
 * comes from the schema of a query that returns no rows, and the key columns are filtered from
 * that structure. EnableTransaction only forwards to the shared DbInstance.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>
    /// IDatabase over one DbInstance. Its SQL takes every value as a parameter.
    /// </summary>
    public class DatabaseBase : IDatabase
    {
        /// <summary>
        /// Indexed by the WhereClauseOperator value, so both must keep the same order: Equal, which
        /// is 0, maps to =.
        /// </summary>
        private static readonly string[] Operators = { "=", "<>", "<=", ">=" };

        public DatabaseBase(DbInstance database)
        {
            Database = database;
        }

        public DbInstance Database { get; }

        public bool EnableTransaction
        {
            get { return Database.TransactionEnabled; }
            set { Database.TransactionEnabled = value; }
        }

        public IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<WhereClause> wheres)
        {
            return GetData(tableName, new[] { "*" }, wheres);
        }

        public IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<string> columns, IEnumerable<WhereClause> wheres)
        {
            List<object> values = new List<object>();
            List<string> conditions = new List<string>();
            foreach (WhereClause where in wheres)
            {
                // Field names go into the SQL text as given; only values become parameters. Two
                // wheres give A = @p0 AND B <> @p1.
                conditions.Add(where.FieldName + " " + Operators[(int)where.Operator] + " @p" + values.Count);
                values.Add(where.TargetValue);
            }
            string sql = "SELECT " + string.Join(", ", columns) + " FROM " + tableName;
            // An empty list adds no WHERE clause and returns every row.
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);
            return Database.Query(sql, values.ToArray());
        }

        public IEnumerable<Dictionary<string, object>> GetDataDictionaryByQuery(string sql, ref string message)
        {
            try
            {
                return Database.Query(sql);
            }
            catch (DbException ex)
            {
                message = ex.Message;
                return new List<Dictionary<string, object>>();
            }
        }

        public IEnumerable<TableStructure> GetTableStructure(string tableName)
        {
            // 1 = 0 matches no row, yet the reader still carries the column schema.
            return Database.Columns("SELECT * FROM " + tableName + " WHERE 1 = 0");
        }

        public IEnumerable<TableKey> GetTableKey(string tableName)
        {
            return GetTableStructure(tableName).Where(c => c.IsKey).Select(c => new TableKey { ColumnName = c.ColumnName });
        }
    }
}
