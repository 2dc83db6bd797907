// Stand-in for Microsoft.ServiceBus.Messaging.MessagingFactory: opens subscription clients on the
// in-process broker namespace of the given address.
using System.Threading.Tasks;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingFactory
    {
        private readonly BrokerNamespace _namespace;

        private MessagingFactory(BrokerNamespace brokerNamespace)
        {
            _namespace = brokerNamespace;
        }

        /// <summary>
        /// tokenProvider is ignored here; no credentials are checked.
        /// </summary>
        public static Task<MessagingFactory> CreateAsync(string address, TokenProvider tokenProvider)
        {
            return Task.Run(() => new MessagingFactory(Broker.FromAddress(address)));
        }

        public SubscriptionClient CreateSubscriptionClient(string topicPath, string name, ReceiveMode receiveMode)
        {
            return new SubscriptionClient(_namespace, topicPath, name, receiveMode);
        }
    }
}
