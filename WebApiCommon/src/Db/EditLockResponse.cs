/*
 * Edit lock result with the lock number, server age, sessions and users holding locks, and the
 * requester.
 */
using WebApiCommon.ShareSpace.UserControl;

namespace WebApiCommon.Db
{
    public class EditLockResponse : DbResponse
    {
        //応答として必要ない場合もあるが、TESTや、レスポンス解析向け
        public long LockNo { get; set; }

        public long UpdatedServerAge { get; set; }

        public long[] OwnerSessionIds { get; set; }
        
        //ここに含まれるユーザーは、他アプリで使用中
        public int[] OwnerUserIds { get; set; }

        public int RequesterUserId { get; set; }

        /// <summary>
        /// Wraps the raw requester number in a SpaceUserId.
        /// </summary>
        public SpaceUserId GetRequesterUserId() => SpaceUserId.Get(this.RequesterUserId);
    }
}
