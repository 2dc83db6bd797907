using System;
using System.Threading.Tasks;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using WebApiCommon.Azure.Topic;
using Xunit;

namespace Brirarel.Tests.WebApi
{
    public class TopicTests
    {
        private const string Connection = "Endpoint=sb://topic-tests.local/;SharedAccessKeyName=k;SharedAccessKey=v";

        [Fact]
        public async Task SendRetryReachesTheMatchingSubscriberOnly()
        {
            var topic = "t-" + Guid.NewGuid().ToString("N");
            var manager = NamespaceManager.CreateFromConnectionString(Connection);
            manager.CreateTopic(topic);
            manager.CreateSubscription(new SubscriptionDescription(topic, "all"), new SqlFilter("Sender != 1"));

            var received = new TaskCompletionSource<BrokeredMessage>();
            var subscriber = SubscriptionClient.CreateFromConnectionString(Connection, topic, "all", ReceiveMode.ReceiveAndDelete);
            subscriber.OnMessage(m => received.TrySetResult(m), new OnMessageOptions());

            var sender = TopicClient.CreateFromConnectionString(Connection, topic);
            await sender.SendRetryAsync(new BrokeredMessage(new byte[] { 1 }) { Properties = { ["Sender"] = 1L } });
            await sender.SendRetryAsync(new BrokeredMessage(new byte[] { 2 }) { Properties = { ["Sender"] = 2L } });

            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
            var message = await received.Task;
            Assert.Equal(new byte[] { 2 }, message.GetBody<byte[]>());
            subscriber.Close();
            sender.Close();
        }
    }
}
