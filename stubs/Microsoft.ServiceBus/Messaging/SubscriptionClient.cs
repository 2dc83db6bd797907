// Stand-in for Microsoft.ServiceBus.Messaging.SubscriptionClient: receives from a subscription of
// the in-process broker through a message pump.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class SubscriptionClient
    {
        private readonly BrokerNamespace _namespace;
        private readonly string _topicPath;
        private readonly string _name;
        private readonly ReceiveMode _receiveMode;
        private BrokerSubscription _subscription;
        private Action<BrokeredMessage> _callback;

        internal SubscriptionClient(BrokerNamespace brokerNamespace, string topicPath, string name, ReceiveMode receiveMode)
        {
            _namespace = brokerNamespace;
            _topicPath = topicPath;
            _name = name;
            _receiveMode = receiveMode;
        }

        public static SubscriptionClient CreateFromConnectionString(string connectionString, string topicPath, string name, ReceiveMode mode)
        {
            return new SubscriptionClient(Broker.FromConnectionString(connectionString), topicPath, name, mode);
        }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Starts the pump. Throws MessagingException when the topic or subscription does not exist.
        /// </summary>
        public void OnMessage(Action<BrokeredMessage> callback, OnMessageOptions options)
        {
            if (IsClosed)
            {
                throw new ObjectDisposedException(nameof(SubscriptionClient));
            }
            var subscription = _namespace.GetTopic(_topicPath).GetSubscription(_name);
            subscription.Attach(callback, _receiveMode == ReceiveMode.PeekLock && options.AutoComplete);
            _subscription = subscription;
            _callback = callback;
        }

        public void Close()
        {
            IsClosed = true;
            _subscription?.Detach(_callback);
            _subscription = null;
        }
    }
}
