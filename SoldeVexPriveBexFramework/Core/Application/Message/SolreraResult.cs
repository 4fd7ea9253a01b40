namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>
    /// Outcome of a business call: success, the message to show and the data it returns.
    /// </summary>
    public class SolreraResult
    {
        public bool success { get; set; }
        public SolreraMessage message { get; set; }
        public object data { get; set; }
    }
}
