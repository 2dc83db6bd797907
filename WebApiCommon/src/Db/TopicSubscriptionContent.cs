/*
 * Details for subscribing to change notifications: endpoint URI, access token and its lifetime,
 * topic and subscription names.
 */
namespace WebApiCommon.Db
{
    public class TopicSubscriptionContent
    {
        public string Uri { get; set; }

        public string Token { get; set; }

        //トークンの有効時間
        public int TokenTtlSec { get; set; }

        public string Topic { get; set; }

        public string Subscription { get; set; }
    }
}
