/*
 * Response carrying notification subscription details for the db.
 */
namespace WebApiCommon.Db
{
    public class TopicInfoResponse : DbResponse
    {
        //他アプリの更新を受け取った時に、変更通知を受け取るのに必要な情報
        //(トークンとトークンの有効期限)
        public TopicSubscriptionContent DbTopic { get; set; }
    }
}
