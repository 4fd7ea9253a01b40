namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>
    /// A primary key column of a table.
    /// </summary>
    public class TableKey
    {
        public string ColumnName { get; set; }
    }
}
