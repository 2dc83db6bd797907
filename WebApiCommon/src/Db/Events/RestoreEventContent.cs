/*
 * Event data for a restore, carrying the db age and setting age as two numbers.
 */
namespace WebApiCommon.Db.Events
{
    /// <summary>
    /// このユーザーに潜柳されているSdfの一部を他ユーザーのSdf(バックアップファイル)で
    /// 上書きするので、
    /// 他端末で(再ログインしていない)Sdfを使用しているユーザーに、
    /// 閉じてから(再ログインしてから)開くように通知を出す
    /// </summary>
    public class RestoreEventContent
    {
        public long DbAge { get; set; }

        public long SettingAge { get; set; }
    }
}
