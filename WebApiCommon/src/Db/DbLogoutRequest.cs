/*
 * Logout request, sent with the session id and pass inherited from DbRequest.
 */
namespace WebApiCommon.Db
{
    public class DbLogoutRequest : DbRequest
    {
        /// <summary>
        /// セッションの開始時刻と終了時間との時間差
        /// </summary>
        public double AccessTimeDeltaSec { get; set; }
    }
}
