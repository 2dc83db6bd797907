// Stand-in for Microsoft.ServiceBus.Messaging.OnMessageOptions and ReceiveMode.
namespace Microsoft.ServiceBus.Messaging
{
    public class OnMessageOptions
    {
        public bool AutoComplete { get; set; } = true;
    }

    public enum ReceiveMode
    {
        PeekLock = 0,
        ReceiveAndDelete = 1,
    }
}
