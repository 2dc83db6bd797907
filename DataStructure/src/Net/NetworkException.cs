/*
 * Network-kind exception that keeps user-facing text separately; the base message falls back to
 * userMsg when msg is null.
 */
namespace DataStructure.Net
{
    public class NetworkException : DataStructureException
    {
        public override Kind ExceptionKind => Kind.Network;

        public string UserMsg { get; }

        public NetworkException(string userMsg, string msg = null) : base(msg ?? userMsg)
        {
            UserMsg = userMsg;
        }
    }
}
