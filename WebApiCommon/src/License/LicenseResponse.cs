/*
 * Response for license operations. It holds one LicenseResult that pairs a license id with a
 * terminal id, that terminal's name and a license token.
 */
using WebApiCommon.ShareSpace;

namespace WebApiCommon.License
{
    public class LicenseResponse : WebApiResponse
    {
        public LicenseResult Result { get; set; }
    }

    public class LicenseResult
    {
        public LicenseId License { get; set; }

        public TerminalId Terminal { get; set; }
        
        /// <summary>
        /// 端末の名前。
        /// </summary>
        public string TerminalName { get; set; }

        /// <summary>
        /// ライセンストークン。
        /// </summary>
        public string Token { get; set; }
    }
}
