using System.Collections.Generic;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// A database as the business layer sees it. Rows are dictionaries keyed by the column names
    /// as declared; SQL NULL stays DBNull.Value.
    /// </summary>
    public interface IDatabase
    {
        IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<WhereClause> wheres);

        /// <summary>
        /// columns are select expressions, such as "MAX(HeaderSequence) AS Seq".
        /// </summary>
        IEnumerable<Dictionary<string, object>> GetData(string tableName, IEnumerable<string> columns, IEnumerable<WhereClause> wheres);

        /// <summary>
        /// On an SQL error, message takes the error text and no rows come back.
        /// </summary>
        IEnumerable<Dictionary<string, object>> GetDataDictionaryByQuery(string sql, ref string message);

        IEnumerable<TableStructure> GetTableStructure(string tableName);

        IEnumerable<TableKey> GetTableKey(string tableName);
    }
}
