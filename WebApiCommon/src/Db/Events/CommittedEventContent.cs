/*
 * Event data for a commit: its age, raw content bytes, and where its data blob is stored.
 */
namespace WebApiCommon.Db.Events
{
    public class CommittedEventContent
    {
        public long Age { get; set; }

        public byte[] Content { get; set; }

        public string DataContainerUri { get; set; }

        public string DataName { get; set; }
    }
}
