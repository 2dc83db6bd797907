/*
 * License admin request naming a terminal and email, with a verification step whose type says
 * whether to send a code or verify one.
 */
namespace WebApiCommon.License.Admin
{
    public class LicenseAdminRequest : WebApiRequest
    {
        public long Terminal { get; set; }

        public string Email { get; set; }

        public WebApiVerification.Request Verification { get; set; }

        /// <summary>
        /// A null Verification makes both flags false.
        /// </summary>
        public bool ShouldSendCode => Verification?.Type == WebApiVerification.RequestType.RequestCode;

        public bool ShouldVerifyCode => Verification?.Type == WebApiVerification.RequestType.VerifyCode;
        
        public TerminalId GeTerminalId()
        {
            return TerminalId.Get(Terminal);
        }
    }
}
