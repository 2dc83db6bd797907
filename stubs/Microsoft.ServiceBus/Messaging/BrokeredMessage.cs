// Stand-in for Microsoft.ServiceBus.Messaging.BrokeredMessage: a body object with user properties.
using System;
using System.Collections.Generic;

namespace Microsoft.ServiceBus.Messaging
{
    public class BrokeredMessage
    {
        private readonly object _body;

        public BrokeredMessage(object serializableObject)
        {
            _body = serializableObject;
            MessageId = Guid.NewGuid().ToString("N");
        }

        public string MessageId { get; private set; }

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        internal int DeliveryCount { get; set; }

        public T GetBody<T>()
        {
            return (T)_body;
        }

        /// <summary>
        /// A copy with the same body, id and properties, not yet delivered.
        /// </summary>
        public BrokeredMessage Clone()
        {
            var clone = new BrokeredMessage(_body) { MessageId = MessageId };
            foreach (var pair in Properties)
            {
                clone.Properties.Add(pair.Key, pair.Value);
            }
            return clone;
        }
    }
}
