namespace DataStructure.Net
{
    /// <summary>
    /// Metadata of a received message.
    /// </summary>
    public class DbMessageInfo
    {
        /// <summary>
        /// Service Bus でのメッセージ ID
        /// </summary>
        public string MessageId { get; set; }
    }
}
