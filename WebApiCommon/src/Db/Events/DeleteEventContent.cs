/*
 * Event data for a deletion, naming the target space by number.
 */
namespace WebApiCommon.Db.Events
{
    public class DeleteEventContent
    {
        public long TargetSpace { get; set; }
    }
}
