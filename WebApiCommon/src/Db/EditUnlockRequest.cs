/*
 * Unlock request that lists, by lock number, the edit locks to release.
 */
namespace WebApiCommon.Db
{
    public class EditUnlockRequest : DbRequest
    {
        public long[] LockNos { get; set; }
    }
}
