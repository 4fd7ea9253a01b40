/*
 * Comparisons for WhereClause; their order indexes DatabaseBase's SQL operator array.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public enum WhereClauseOperator
    {
        Equal,
        NotEqual,
        LessThanEqual,
        GreaterThanEqual
    }
}
