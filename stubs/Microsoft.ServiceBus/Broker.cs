// Stand-in for Microsoft.ServiceBus: the in-process broker behind NamespaceManager, TopicClient and
// SubscriptionClient. Namespaces are keyed by their endpoint (from a connection string's Endpoint=
// or a MessagingFactory address), topics and subscriptions by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    internal static class Broker
    {
        private static readonly Dictionary<string, BrokerNamespace> Namespaces = new Dictionary<string, BrokerNamespace>();

        public static BrokerNamespace FromConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("connection string is empty", nameof(connectionString));
            }
            var endpoint = connectionString.Split(';')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring("Endpoint=".Length))
                .FirstOrDefault();
            if (endpoint == null)
            {
                throw new ArgumentException("connection string has no Endpoint", nameof(connectionString));
            }
            return FromAddress(endpoint);
        }

        public static BrokerNamespace FromAddress(string address)
        {
            var uri = new Uri(address);
            var key = uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port);
            lock (Namespaces)
            {
                if (!Namespaces.TryGetValue(key, out var ns))
                {
                    ns = new BrokerNamespace();
                    Namespaces.Add(key, ns);
                }
                return ns;
            }
        }
    }

    internal class BrokerNamespace
    {
        private readonly Dictionary<string, BrokerTopic> _topics = new Dictionary<string, BrokerTopic>(StringComparer.OrdinalIgnoreCase);

        public void CreateTopic(string path)
        {
            lock (_topics)
            {
                if (_topics.ContainsKey(path))
                {
                    throw new MessagingEntityAlreadyExistsException("topic already exists: " + path);
                }
                _topics.Add(path, new BrokerTopic());
            }
        }

        public BrokerTopic GetTopic(string path)
        {
            lock (_topics)
            {
                if (!_topics.TryGetValue(path, out var topic))
                {
                    throw new MessagingException("topic not found: " + path);
                }
                return topic;
            }
        }
    }

    internal class BrokerTopic
    {
        private readonly Dictionary<string, BrokerSubscription> _subscriptions = new Dictionary<string, BrokerSubscription>(StringComparer.OrdinalIgnoreCase);

        public void CreateSubscription(SubscriptionDescription description, Filter filter)
        {
            lock (_subscriptions)
            {
                RemoveIdle();
                if (_subscriptions.ContainsKey(description.Name))
                {
                    throw new MessagingEntityAlreadyExistsException("subscription already exists: " + description.Name);
                }
                _subscriptions.Add(description.Name, new BrokerSubscription(description.AutoDeleteOnIdle, filter));
            }
        }

        public BrokerSubscription GetSubscription(string name)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(name, out var subscription))
                {
                    throw new MessagingException("subscription not found: " + name);
                }
                return subscription;
            }
        }

        /// <summary>
        /// Hands a copy of the message to every subscription whose filter matches it.
        /// </summary>
        public void Send(BrokeredMessage message)
        {
            BrokerSubscription[] targets;
            lock (_subscriptions)
            {
                RemoveIdle();
                targets = _subscriptions.Values.ToArray();
            }
            foreach (var subscription in targets)
            {
                if (subscription.Filter == null || subscription.Filter.Match(message))
                {
                    subscription.Enqueue(message.Clone());
                }
            }
        }

        /// <summary>
        /// Idle subscriptions are removed only on create or send, not on their own as by the real
        /// service.
        /// </summary>
        private void RemoveIdle()
        {
            foreach (var name in _subscriptions.Where(p => p.Value.IsIdleExpired()).Select(p => p.Key).ToArray())
            {
                _subscriptions.Remove(name);
            }
        }
    }

    internal class BrokerSubscription
    {
        private const int MaxDeliveryCount = 10;

        private readonly Queue<BrokeredMessage> _messages = new Queue<BrokeredMessage>();
        private readonly TimeSpan _autoDeleteOnIdle;
        private DateTime _lastActivityUtc = DateTime.UtcNow;
        private int _receiverCount;
        private Action<BrokeredMessage> _callback;
        private bool _completeAfterCallback;
        private bool _pumping;

        public BrokerSubscription(TimeSpan autoDeleteOnIdle, Filter filter)
        {
            _autoDeleteOnIdle = autoDeleteOnIdle;
            Filter = filter;
        }

        public Filter Filter { get; }

        public bool IsIdleExpired()
        {
            lock (_messages)
            {
                return _receiverCount == 0 && _autoDeleteOnIdle != TimeSpan.MaxValue && DateTime.UtcNow - _lastActivityUtc > _autoDeleteOnIdle;
            }
        }

        public void Enqueue(BrokeredMessage message)
        {
            lock (_messages)
            {
                _messages.Enqueue(message);
                _lastActivityUtc = DateTime.UtcNow;
                StartPump();
            }
        }

        /// <summary>
        /// Starts delivering to callback. In PeekLock mode with AutoComplete a message whose callback
        /// throws is delivered again, up to MaxDeliveryCount times; otherwise it is removed when handed over.
        /// </summary>
        public void Attach(Action<BrokeredMessage> callback, bool completeAfterCallback)
        {
            lock (_messages)
            {
                // A second receiver on one subscription throws here; the real service lets several
                // receivers compete for messages.
                if (_callback != null)
                {
                    throw new InvalidOperationException("OnMessage has already been called for this subscription.");
                }
                _callback = callback;
                _completeAfterCallback = completeAfterCallback;
                _receiverCount++;
                _lastActivityUtc = DateTime.UtcNow;
                StartPump();
            }
        }

        public void Detach(Action<BrokeredMessage> callback)
        {
            lock (_messages)
            {
                if (_callback == callback)
                {
                    _callback = null;
                    _receiverCount--;
                    _lastActivityUtc = DateTime.UtcNow;
                }
            }
        }

        // Called under the lock.
        private void StartPump()
        {
            if (_pumping || _callback == null || _messages.Count == 0)
            {
                return;
            }
            _pumping = true;
            Task.Run(() => Pump());
        }

        private void Pump()
        {
            for (;;)
            {
                BrokeredMessage message;
                Action<BrokeredMessage> callback;
                bool completeAfterCallback;
                lock (_messages)
                {
                    if (_callback == null || _messages.Count == 0)
                    {
                        _pumping = false;
                        return;
                    }
                    callback = _callback;
                    completeAfterCallback = _completeAfterCallback;
                    message = _messages.Peek();
                    // Without AutoComplete the message leaves at once and is never redelivered;
                    // the real service keeps it locked until completed or the lock expires.
                    if (!completeAfterCallback)
                    {
                        _messages.Dequeue();
                    }
                }

                var handled = true;
                try
                {
                    message.DeliveryCount++;
                    callback(message);
                }
                catch (Exception)
                {
                    handled = false;
                }

                if (completeAfterCallback)
                {
                    lock (_messages)
                    {
                        // The tenth failed delivery drops the message; the real service
                        // dead-letters it instead.
                        if (handled || message.DeliveryCount >= MaxDeliveryCount)
                        {
                            _messages.Dequeue();
                        }
                    }
                }
                Thread.Yield();
            }
        }
    }
}
