using System;

namespace Cti.Sip
{
    public interface ISipCti : ICti
    {
        /// <summary>
        /// 開始
        /// </summary>
        /// <param name="sipInfo">SIP情報</param>
        /// <returns>null if no error-or-no wait, not null if error-or-wait</returns>
        CtiError Start(SipInfo sipInfo);

        /// <summary>
        /// Log output for SIP traffic, kept apart from Logout.
        /// </summary>
        Action<string> SipLogout { get; set; }
    }
}
