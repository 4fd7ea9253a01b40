namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// One condition of a WHERE clause; the conditions of a list are joined with AND.
    /// </summary>
    public class WhereClause
    {
        public string FieldName { get; set; }
        public WhereClauseOperator Operator { get; set; }
        public object TargetValue { get; set; }
    }
}
