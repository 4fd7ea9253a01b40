/*
 * Collects rows to delete, update and insert for one table and writes them with SaveNonCommit
 * through the DbInstance behind a DatabaseBase. FieldStructure must be set before saving: it
 * decides which row keys are written and which columns form the WHERE key. InsertData reassigns
 * the three row lists before each save.
 */
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>
    /// Rows waiting to be written to one table. Only the row keys that are columns of the table
    /// are written; updates and deletes find their row by the table's primary key.
    /// </summary>
    public class SolreraDataTable
    {
        private readonly IDatabase db;
        private readonly string tableName;

        public SolreraDataTable(IDatabase db, string tableName)
        {
            this.db = db;
            this.tableName = tableName;
        }

        public List<TableStructure> FieldStructure { get; set; }
        public List<Dictionary<string, object>> NewDataRows { get; set; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> UpdateDataRows { get; set; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> DeleteDataRows { get; set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Deletes, then updates, then inserts the listed rows, inside the database's open
        /// transaction if it has one; commits nothing.
        /// </summary>
        public void SaveNonCommit()
        {
            // The cast throws InvalidCastException for any other IDatabase implementation.
            DbInstance database = ((DatabaseBase)db).Database;
            List<string> keys = FieldStructure.Where(f => f.IsKey).Select(f => f.ColumnName).ToList();

            foreach (Dictionary<string, object> row in DeleteDataRows)
            {
                List<object> values = new List<object>();
                // Assign appends each value in the same order as the @p numbers it writes.
                database.Execute("DELETE FROM " + tableName + " WHERE " + Assign(keys, row, values, " AND "), values.ToArray());
            }

            foreach (Dictionary<string, object> row in UpdateDataRows)
            {
                // Key columns only locate the row, so they are kept out of SET; a row with no
                // other column is skipped.
                List<string> columns = Written(row).Except(keys).ToList();
                if (columns.Count == 0)
                    continue;
                List<object> values = new List<object>();
                // SET is built first so its columns take the low numbers: with columns A and B and
                // key K, A is @p0, B is @p1 and K is @p2.
                string set = Assign(columns, row, values, ", ");
                database.Execute("UPDATE " + tableName + " SET " + set + " WHERE " + Assign(keys, row, values, " AND "), values.ToArray());
            }

            foreach (Dictionary<string, object> row in NewDataRows)
            {
                List<string> columns = Written(row);
                // Parameter i is column i of Written, in FieldStructure order.
                database.Execute("INSERT INTO " + tableName + " (" + string.Join(", ", columns) + ") VALUES ("
                    + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", columns.Select(c => row[c]).ToArray());
            }
        }

        private List<string> Written(Dictionary<string, object> row)
        {
            // Row keys that are not table columns are dropped; a key that is present with a null
            // value is still written, as NULL.
            return FieldStructure.Select(f => f.ColumnName).Where(row.ContainsKey).ToList();
        }

        private static string Assign(List<string> columns, Dictionary<string, object> row, List<object> values, string separator)
        {
            List<string> parts = new List<string>();
            foreach (string column in columns)
            {
                object value;
                // A column the row lacks leaves value null, which DbInstance sends as SQL NULL.
                row.TryGetValue(column, out value);
                parts.Add(column + " = @p" + values.Count);
                values.Add(value);
            }
            return string.Join(separator, parts);
        }
    }
}
