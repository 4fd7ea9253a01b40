/*
 * A message's type and the text shown to the user.
 */
namespace SoldeVex.PriveBex.Core.Application.Message
{
    public class SolreraMessage
    {
        public MessageType type { get; set; }
        public string text { get; set; }
    }
}
