/*
 * Sends a Service Bus topic message with up to three attempts, retrying at once on timeouts and on
 * messaging errors flagged transient. Any other error, or a failure on the third attempt,
 * propagates to the caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace WebApiCommon.Azure.Topic
{
    public static class TopicClientExtentions
    {
        private const int TryCount = 3;

        public static async Task SendRetryAsync(this TopicClient topicClient, BrokeredMessage message)
        {
            for (int i = 0; i < TryCount; i++)
            {
                try
                {
                    // Each attempt sends a clone because a BrokeredMessage instance cannot be sent
                    // again after a send.
                    var cloned = message.Clone();
                    await topicClient.SendAsync(cloned);
                }
                catch (Exception e) when (CanRetry(e) && i < (TryCount - 1))
                {
                    continue;
                }
                break;
            }
        }

        private static bool CanRetry(Exception e)
        {
            if (e is TimeoutException)
            {
                return true;
            }
            if ((e as MessagingException)?.IsTransient == true)
            {
                return true;
            }
            return false;
        }
    }
}
