/*
 * Holds a table name and connection settings, and builds the table, topic and subscription clients
 * from them on request. Inialize must run before the getters, because they use the parsed storage
 * account and the stored Service Bus connection string.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    using System.Diagnostics;
    using Storage = Microsoft.WindowsAzure.Storage;
    using Table = Microsoft.WindowsAzure.Storage.Table;
    using Bus = Microsoft.ServiceBus.Messaging;

    public class TableAccessor
    {
        /// <summary>
        /// Null until Inialize runs; GetCloudTable dereferences it.
        /// </summary>
        private Storage.CloudStorageAccount _storageAccount;
        private Microsoft.ServiceBus.NamespaceManager _topicNamespaceManager;
        private string _serviceBusEndpoint;

        public string TableName
        {
            get;
        }

        public TableAccessor(string tableName)
        {
            TableName = tableName;
        }

        /// <summary>
        /// Parsing throws on a malformed storage connection string, so bad settings fail here
        /// rather than on first use.
        /// </summary>
        public void Inialize(string storageEndpoint, string serviceBusEndpoint)
        {
            _storageAccount = Storage.CloudStorageAccount.Parse(storageEndpoint);
            _topicNamespaceManager = Microsoft.ServiceBus.NamespaceManager.CreateFromConnectionString(serviceBusEndpoint);
            _serviceBusEndpoint = serviceBusEndpoint;
        }

        /// <summary>
        /// The topic is named after the table; for example, table "items" uses topic "items-event".
        /// </summary>
        public string GetTopicName()
        {
            return TableName + "-event";
        }

        /// <summary>
        /// Builds a new table client on each call; no client is cached here.
        /// </summary>
        public Table.CloudTable GetCloudTable()
        {
            VerifyInitialize();

            var client = _storageAccount.CreateCloudTableClient();
            return client.GetTableReference(TableName);
        }

        /// <summary>
        /// Returns null if Inialize has not run.
        /// </summary>
        public Microsoft.ServiceBus.NamespaceManager GetTopicNamespaceManager()
        {
            return _topicNamespaceManager;
        }

        public Bus.TopicClient GetTopicClient()
        {
            VerifyInitialize();

            var topicName = GetTopicName();
            var client = Bus.TopicClient.CreateFromConnectionString(_serviceBusEndpoint, topicName);
            return client;
        }

        /// <summary>
        /// The receive mode is chosen by the caller; AbstractAtomicTable passes ReceiveAndDelete.
        /// </summary>
        public Bus.SubscriptionClient GetSubscriptionClient(string subscriptionName, Bus.ReceiveMode mode)
        {
            VerifyInitialize();

            var topicName = GetTopicName();
            var client = Bus.SubscriptionClient.CreateFromConnectionString(_serviceBusEndpoint, topicName, subscriptionName, mode);
            return client;
        }

        [Conditional("DEBUG")]
        private void VerifyInitialize()
        {
        }
    }

}
