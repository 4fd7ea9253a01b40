namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// A parameter of DbAccess.ExecuteToDictionary. The callers pass none.
    /// </summary>
    public class DbParameter
    {
    }
}
