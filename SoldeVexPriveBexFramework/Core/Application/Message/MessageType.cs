namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>
    /// Error is spelt three ways in the callers; the three are one value.
    /// </summary>
    public enum MessageType
    {
        info,
        error,
        Error = error,
        ERROR = error
    }
}
