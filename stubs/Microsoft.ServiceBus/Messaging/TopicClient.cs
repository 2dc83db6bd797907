// Stand-in for Microsoft.ServiceBus.Messaging.TopicClient: sends to a topic of the in-process broker.
using System;
using System.Threading.Tasks;

namespace Microsoft.ServiceBus.Messaging
{
    public class TopicClient
    {
        private readonly BrokerNamespace _namespace;
        private readonly string _path;
        private bool _isClosed;

        private TopicClient(BrokerNamespace brokerNamespace, string path)
        {
            _namespace = brokerNamespace;
            _path = path;
        }

        public static TopicClient CreateFromConnectionString(string connectionString, string path)
        {
            return new TopicClient(Broker.FromConnectionString(connectionString), path);
        }

        /// <summary>
        /// Throws MessagingException when the topic does not exist.
        /// </summary>
        public Task SendAsync(BrokeredMessage message)
        {
            if (_isClosed)
            {
                throw new ObjectDisposedException(nameof(TopicClient));
            }
            // A missing topic gives a plain MessagingException, not the library's
            // MessagingEntityNotFoundException.
            return Task.Run(() => _namespace.GetTopic(_path).Send(message));
        }

        public void Close()
        {
            _isClosed = true;
        }
    }
}
