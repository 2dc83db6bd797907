// Stand-in for Microsoft.ServiceBus.TokenProvider: holds the shared access signature; the
// in-process broker does not check it.
namespace Microsoft.ServiceBus
{
    public class TokenProvider
    {
        private TokenProvider(string sharedAccessSignature)
        {
            SharedAccessSignature = sharedAccessSignature;
        }

        internal string SharedAccessSignature { get; }

        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string sharedAccessSignature)
        {
            return new TokenProvider(sharedAccessSignature);
        }
    }
}
