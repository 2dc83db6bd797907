/*
 * Edit lock request naming the client's ages and what to lock.
 */
namespace WebApiCommon.Db
{
    public class EditLockRequest : DbRequest
    {
        public long Age { get; set; }

        public long SettingAge { get; set; } = -1;

        public LockInfoWebContent Lock { get; set; }
    }
}
