/*
 * Base for db requests, adding the session id and its pass to every one.
 */
namespace WebApiCommon.Db
{
    public class DbRequest : WebApiRequest
    {
        public const long NoCheckAge = -1;

        public long Session { get; set; }

        public long SessionPass { get; set; }
    }
}
