/*
 * Coordinates batched, optimistic writes to one Azure table and keeps each process's entity caches
 * in step through a Service Bus topic. SetEndpoint connects storage and the bus, makes sure the
 * table and topic exist, creates a subscription for this instance that filters out its own
 * messages, and starts receiving. ProcessTable runs caller logic against a fresh TableContext and
 * commits its batch. It retries with a doubling delay on failed checks or conflicts, then
 * publishes the changed keys. Other instances get those keys in OnMessage and drop them from the
 * stores registered through CreateStore. Store reads and sends depend on SetEndpoint having run
 * first; until then SendMessage does nothing.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WebApiCommon.Azure.Topic;
    using JsonUtility = UtilitiesLib.Basic.JsonUtility;
    using Storage = Microsoft.WindowsAzure.Storage;
    using Table = Microsoft.WindowsAzure.Storage.Table;
    using Bus = Microsoft.ServiceBus.Messaging;

    public abstract class AbstractAtomicTable
    {
        // use TAB char as a splitter. JSON codes does not contain a TAB char.
        private const char Splitter = '\t';

        /// <summary>
        /// Message property names; the Sender name is also written into the subscription's SQL
        /// filter text, so the two must stay the same string.
        /// </summary>
        private const string SenderIdPropertyName = "Sender";
        private const string EventTypePropertyName = "Event";

        private const string EntityChangedEventName = "EntityChanged";

        /// <summary>
        /// Stores keyed by their prefix. Registering the same prefix again replaces the earlier
        /// store, so change notifications reach only the latest one.
        /// </summary>
        private readonly Dictionary<string, ITableEntityStore> _storeDic = new Dictionary<string, ITableEntityStore>();

        /// <summary>
        /// With the defaults of 50 ms and 9 retries there are 10 attempts, and the waits before
        /// attempts 1 to 9 are 50, 100, 200 and so on up to 12800 ms, or 25550 ms in all.
        /// </summary>
        private readonly int _retryDelayMs;
        private readonly int _retryCount;

        /// <summary>
        /// Tick count taken when the subscription was created; it is stamped on every outgoing
        /// message and is the value the filter excludes.
        /// </summary>
        private long _senderId;

        private Bus.SubscriptionClient _subscriptionClient;
        private Bus.TopicClient _topicClient;

        protected AbstractAtomicTable(string tableName, int retryDelayMs = 50, int retryCount = 9)
        {
            Accessor = new TableAccessor(tableName);
            _retryDelayMs = retryDelayMs;
            _retryCount = retryCount;
        }

        /// <summary>
        /// Called with isAbnormal false for a failed consistency check that leads to a retry, and
        /// with true when a change notification could not be sent.
        /// </summary>
        protected abstract void ErrorLog(Exception e, bool isAbnormal);

        internal TableAccessor Accessor
        {
            get;
        }

        /// <summary>
        /// Blocking setup that must run before any store reads, ProcessTable commits or
        /// notifications; creating an existing table or topic is tolerated.
        /// </summary>
        public void SetEndpoint(string storageEndpoint, string serviceBusEndpoint)
        {
            Accessor.Inialize(storageEndpoint, serviceBusEndpoint);

            var cloudTable = Accessor.GetCloudTable();
            cloudTable.CreateIfNotExists();

            var topicNamespaceManager = Accessor.GetTopicNamespaceManager();
            var topicName = Accessor.GetTopicName();

            try
            {
                topicNamespaceManager.CreateTopic(topicName);
            }
            catch (Bus.MessagingEntityAlreadyExistsException)
            {
                // continue
            }

            long senderId;

            string subscriptionName;
            // The subscription name comes from the current ticks; if another instance already took
            // that name, wait 50 ms and try again with a fresh tick value.
            for (;;)
            {
                senderId = DateTime.UtcNow.Ticks;
                subscriptionName = "sub-" + senderId;

                // The bus deletes the subscription after five idle minutes, so a stopped instance
                // does not leave it behind.
                var description = new Bus.SubscriptionDescription(topicName, subscriptionName)
                {
                    AutoDeleteOnIdle = TimeSpan.FromMinutes(5.0)
                };

                // With senderId 12345 the filter reads "Sender != 12345", so this instance never
                // receives its own notifications and does not throw away cache entries it just
                // wrote.
                var filter = new Bus.SqlFilter(string.Format("{0} != {1}", SenderIdPropertyName, senderId));

                try
                {
                    topicNamespaceManager.CreateSubscription(description, filter);
                    break;
                }
                catch (Bus.MessagingEntityAlreadyExistsException)
                {
                    // retry
                    System.Threading.Thread.Sleep(50);
                }
            }

            // ReceiveAndDelete removes each message as soon as it is received, which is why
            // auto-completion is switched off in the options below.
            _subscriptionClient = Accessor.GetSubscriptionClient(subscriptionName, Bus.ReceiveMode.ReceiveAndDelete);

            var options = new Bus.OnMessageOptions
            {
                AutoComplete = false
            };

            _subscriptionClient.OnMessage(OnMessage, options);

            // Set only after the subscription exists, so the id stamped on sent messages always
            // matches this instance's filter.
            _senderId = senderId;

            _topicClient = Accessor.GetTopicClient();
        }

        /// <summary>
        /// Creates a store that shares this table and registers it so incoming change notifications
        /// for its prefix reach its cache.
        /// </summary>
        public TableEntityStore<TKey, TEntity> CreateStore<TKey, TEntity>(string keyPrefix, Func<TKey, string> keyToAzureKeyFunc, Func<string, TKey> azureKeyToKeyFunc) where TEntity : class
        {
            var store = new TableEntityStore<TKey, TEntity>(this, keyPrefix, keyToAzureKeyFunc, azureKeyToKeyFunc);
            _storeDic[keyPrefix] = store;
            return store;
        }

        //================================================================================

        public event EventHandler ProcessTableLastLoop;

        /// <summary>
        /// Runs func up to 1 + retryCount times. A ConsistencyException, or a commit rejected for
        /// conflict or not-found, causes another attempt; other exceptions propagate to the caller.
        /// With 9 retries ProcessTableLastLoop fires at attempt index 9, before that attempt's
        /// wait. If every attempt fails, serverBusyErrorAction runs and default(T) is returned.
        /// </summary>
        public async Task<T> ProcessTable<T>(Func<TableContext, Task<T>> func, Action serverBusyErrorAction)
        {
            int retryDelayMs = _retryDelayMs;

            int i = 0;
            int n = 1 + _retryCount;
            while (i < n)
            {
                if (i > 0)
                {
                    if (i == n-1)
                    {
                        // last loop
                        ProcessTableLastLoop?.Invoke(this, EventArgs.Empty);
                    }

                    await Task.Delay(retryDelayMs);
                    retryDelayMs *= 2;
                }

                // A new context per attempt, so operations queued in a failed attempt are never
                // carried into the next one.
                var context = new TableContext(i);

                T ret;
                try
                {
                    ret = await func.Invoke(context);
                }
                catch (ConsistencyException e)
                {
                    ErrorLog(e, false);
                    i++;
                    continue;
                }

                if (context.ShouldCommit())
                {
                    var table = Accessor.GetCloudTable();
                    // Read before Commit, because Commit clears the key list in its finally block.
                    var targetPrefixAndKeys = context.GetTargetPrefixAndKeys();
                    var committed = await context.Commit(table);
                    if (!committed)
                    {
                        i++;
                        continue;
                    }

                    // Sent only after a successful commit. An attempt that queued nothing skips
                    // both the commit and the notification.
                    await SendEntityChanged(targetPrefixAndKeys);
                }

                return ret;
            }

            serverBusyErrorAction.Invoke();
            return default(T);
        }

        /// <summary>
        /// Catches and logs every send failure, so a commit that already succeeded is still
        /// reported to the caller as success.
        /// </summary>
        internal async Task SendEntityChanged(string[] targetPrefixAndKeys)
        {
            try
            {
                await SendMessage(EntityChangedEventName, targetPrefixAndKeys);
            }
            catch (Exception e)
            {
                ErrorLog(e, true);
            }
        }

        private async Task SendMessage<T>(string eventName, T content) where T : class
        {
            // Null before SetEndpoint and after Close, when there is nothing to send on.
            if (_topicClient == null)
            {
                return;
            }

            // The keys go as serialized bytes in the body; the sender id and event name go as
            // properties so the SQL filter can read them.
            var bytes = JsonUtility.NetSerialize(content);

            var message = new Bus.BrokeredMessage(bytes)
            {
                Properties =
                {
                    [SenderIdPropertyName] = _senderId,
                    [EventTypePropertyName] = eventName
                }
            };

            await _topicClient.SendRetryAsync(message);
        }

        /// <summary>
        /// Messages with any other event name, or with none, are ignored.
        /// </summary>
        private void OnMessage(Bus.BrokeredMessage message)
        {
            var bytes = message.GetBody<byte[]>();
            var eventName = GetEventName(message.Properties);

            if (eventName == EntityChangedEventName)
            {
                var keys = JsonUtility.NetDeserialize<string[]>(bytes);

                EntityChanged(keys);
            }
        }

        private static string GetString(string[] prefixAndKeys)
        {
            if (prefixAndKeys == null)
            {
                return "(null)";
            }

            return "[" + string.Join(", ", prefixAndKeys) + "]";
        }


        /// <summary>
        /// Each entry is a prefix and an Azure key joined by a tab; for example, "user\tabc"
        /// removes key "abc" from the store registered as "user". Entries with no tab and prefixes
        /// with no store are skipped.
        /// </summary>
        private void EntityChanged(string[] prefixAndKeys)
        {
			if (prefixAndKeys == null)
			{
				return;
			}

            foreach (var prefixAndKey in prefixAndKeys)
            {
                var pair = prefixAndKey.Split(Splitter);
                if (pair.Length < 2)
                {
                    continue;
                }

                var prefix = pair[0];
                var key = pair[1];
                if (_storeDic.TryGetValue(prefix, out var store))
                {
                    store.EntityChanged(key);
                }
            }
        }

        /// <summary>
        /// The fields are nulled before closing, so a send racing with Close finds no client and
        /// returns early.
        /// </summary>
        public void Close()
        {
            var subscriptionClient = _subscriptionClient;
            _subscriptionClient = null;

            var topicClient = _topicClient;
            _topicClient = null;

            subscriptionClient?.Close();
            topicClient?.Close();
        }
        

        /// <summary>
        /// Returns null when the property is missing or is not a string.
        /// </summary>
        private static string GetEventName(IDictionary<string, object> properties)
        {
            properties.TryGetValue(EventTypePropertyName, out var obj);
            return obj as string;
        }

        /// <summary>
        /// The tab joins the two parts; EntityChanged splits on it, which relies on the JSON-coded
        /// text holding no tab.
        /// </summary>
        public static string GetPrefixAndAzureKey(string keyPrefix, string azureKey)
        {
            return keyPrefix + Splitter + azureKey;
        }

        //================================================================================

    }
}
