// Stand-in for Microsoft.ServiceBus.NamespaceManager: creates topics and subscriptions in the
// in-process broker (see Broker.cs).
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly BrokerNamespace _namespace;

        private NamespaceManager(BrokerNamespace brokerNamespace)
        {
            _namespace = brokerNamespace;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(Broker.FromConnectionString(connectionString));
        }

        /// <summary>
        /// Throws MessagingEntityAlreadyExistsException when the topic exists.
        /// </summary>
        public void CreateTopic(string path)
        {
            _namespace.CreateTopic(path);
        }

        /// <summary>
        /// Throws MessagingEntityAlreadyExistsException when the subscription exists, MessagingException
        /// when its topic does not.
        /// </summary>
        public void CreateSubscription(SubscriptionDescription description, Filter filter)
        {
            _namespace.GetTopic(description.TopicPath).CreateSubscription(description, filter);
        }
    }
}
