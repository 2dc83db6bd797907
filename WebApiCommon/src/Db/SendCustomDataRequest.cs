/*
 * Request sending raw bytes under a custom event name.
 */
namespace WebApiCommon.Db
{
    /// <summary>
    /// このSdfをSPACE付帯機能を提供するSPACEサーバーがカスタマイズする場合に使用する
    /// </summary>
    public class SendCustomDataRequest : DbRequest
    {
        public string CustomEventName { get; set; }

        public byte[] Bytes { get; set; }
    }
}
