/*
 * Handle returned by INetHelper.TopicOnMessageAsync; Close is its only member.
 */
namespace DataStructure.Net
{
    /// <summary>
    /// トピックのレシーバインターフェース
    /// </summary>
    public interface IMessageReceiver
    {
        void Close();
    }
}
