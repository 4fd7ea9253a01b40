namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>
    /// A column of a table; IsKey marks the primary key columns.
    /// </summary>
    public class TableStructure
    {
        public string ColumnName { get; set; }
        public bool IsKey { get; set; }
    }
}
