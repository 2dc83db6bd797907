// Stand-in for Microsoft.ServiceBus.Messaging.SubscriptionDescription.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class SubscriptionDescription
    {
        public SubscriptionDescription(string topicPath, string subscriptionName)
        {
            TopicPath = topicPath;
            Name = subscriptionName;
        }

        public string TopicPath { get; }

        public string Name { get; }

        /// <summary>
        /// A subscription with no open receiver for this long is removed.
        /// </summary>
        public TimeSpan AutoDeleteOnIdle { get; set; } = TimeSpan.MaxValue;
    }
}
