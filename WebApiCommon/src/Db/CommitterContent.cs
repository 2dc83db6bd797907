/*
 * Who committed, as a user number, and when, as UTC ticks.
 */
namespace WebApiCommon.Db
{
    public class CommitterContent
    {
        public int User { get; set; }

        public long UtcTicks { get; set; }
    }
}
