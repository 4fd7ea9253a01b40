namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>
    /// Add is INSERT; Edit and Update are UPDATE.
    /// </summary>
    public enum ActionSave
    {
        INSERT,
        UPDATE,
        DELETE,
        Add = INSERT,
        Edit = UPDATE,
        Update = UPDATE
    }
}
