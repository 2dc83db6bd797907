/*
 * Login result with clock skew, session id and pass, a change-notification subscription, a blob
 * URI and timing limits. The full response adds the logged-in user's space result, while the log
 * type carries the same fields without it, and GetLogInstance passes that log type to the generic
 * GetLogInstance.
 */
using WebApiCommon.ShareSpace;

namespace WebApiCommon.Db
{
    /// <summary>
    /// Same fields as DbLoginResponse except SpaceResult, used as its log form.
    /// </summary>
    public class DbLoginResponseLog : DbResponse
    {
        //クライアント-サーバ間に認められた誤差(秒)
        //大きい場合、クライアント端末の時間をWindowsの設定などで矯正してから
        //アプリを再起動するようユーザーに促す
        public long ReTicks { get; set; }

        public long Session { get; set; }

        public long SessionPass { get; set; }

        //変更通知を受け取るのに必要な情報(トークンとトークンの有効期限、topic、subscription)
        public TopicSubscriptionContent DbTopic { get; set; }

        //editableSdf.zip(改造前ファイル)を取得するURL
        public string AccessBlobUri { get; set; }

        /// <summary>
        /// ユーザーの無応答を確認し、放置セッションを強制切断するまでの時間
        /// </summary>
        public int SessionTimeoutSec { get; set; }

        /// <summary>
        /// 1接続毎に計算する最小値
        /// </summary>
        public int MinConnectionTimeSec { get; set; }

        /// <summary>
        /// ユーザーが契約しているライセンスの連続使用可能時間
        /// ライセンスに一定時間以上連続使用制限がない場合は0
        /// </summary>
        public int AccessTimeLimitHours { get; set; }

        /// <summary>
        /// この接続を考慮した、ユーザーが端末に契約したの累計使用時間
        /// AccessTimeLimitHours=0 の場合、常にnull
        /// </summary>
        public double? TotalAccessTimeSec { get; set; }
    }

    /// <summary>
    /// Response sent back to the client after a db login, extending the log type's fields with the
    /// current user's space result.
    /// </summary>
    public class DbLoginResponse : DbResponse, ILogInstanceGettable
    {
        //クライアント-サーバ間に認められた誤差(秒)
        //大きい場合、クライアント端末の時間をWindowsの設定などで矯正してから
        //アプリを再起動するようユーザーに促す
        public long ReTicks { get; set; }

        /// <summary>
        /// DbRequest has matching Session and SessionPass fields, so later db requests can carry
        /// these two values back.
        /// </summary>
        public long Session { get; set; }

        public long SessionPass { get; set; }

        //変更通知を受け取るのに必要な情報(トークンとトークンの有効期限、topic、subscription)
        public TopicSubscriptionContent DbTopic { get; set; }

        //editableSdf.zip(改造前ファイル)を取得するURL
        public string AccessBlobUri { get; set; }

        /// <summary>
        /// ユーザーの無応答を確認し、放置セッションを強制切断するまでの時間
        /// </summary>
        public int SessionTimeoutSec { get; set; }

        /// <summary>
        /// 1接続毎に計算する最小値
        /// </summary>
        public int MinConnectionTimeSec { get; set; }

        /// <summary>
        /// ユーザーが契約しているライセンスの連続使用可能時間
        /// ライセンスに一定時間以上連続使用制限がない場合は0
        /// </summary>
        public int AccessTimeLimitHours { get; set; }

        /// <summary>
        /// この接続を考慮した、ユーザーが端末に契約したの累計使用時間
        /// AccessTimeLimitHours=0 の場合、常にnull
        /// </summary>
        public double? TotalAccessTimeSec { get; set; }

        //操作中(ログイン中)のuserの情報
        public ShareSpaceResult SpaceResult { get; set; }

        /// <summary>
        /// The log instance cannot hold SpaceResult, since DbLoginResponseLog has no such field.
        /// </summary>
        public WebApiResponse GetLogInstance() =>
            GetLogInstance<DbLoginResponseLog>();
    }
}
