/*
 * Login request naming credentials, terminal, db, a records maximum, user login details, a login
 * type and whether multiple logins are allowed.
 */
using WebApiCommon.License;
using WebApiCommon.ShareSpace;

namespace WebApiCommon.Db
{
    public class DbLoginRequest : DbRequest
    {
        public WebCredentials Credentials { get; set; }

        public long Terminal { get; set; }

        public long Db { get; set; }

        //返信するRecord最大値についてはサーバーが定める
        //クライアント側が大きな数字を送ると誤動作するおそれがある
        public int ClientDbRecordsMax { get; set; }

        public UserLoginContent UserLogin { get; set; }

        public DbLoginType LoginType { get; set; }

        public bool AllowMultipleLogins { get; set; }

        /// <summary>
        /// Wraps the raw Terminal number in a TerminalId.
        /// </summary>
        public TerminalId GeTerminalId()
        {
            return TerminalId.Get(Terminal);
        }
    }
}
