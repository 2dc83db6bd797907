namespace WebApiCommon.License
{
    /// <summary>
    /// Log form of a terminal response, carrying terminal, license and owner details.
    /// </summary>
    public class TerminalResponseLog : WebApiResponse
    {
        public TerminalId TerminalId { get; set; }

        public long[] TerminalPass { get; set; }

        /// <summary>
        /// 端末の名前。
        /// </summary>
        public string TerminalName { get; set; }

        /// <summary>
        /// サーバが承知の、現在有効なライセンスのID。
        /// </summary>
        public LicenseId LicenseId { get; set; }

        /// <summary>
        /// オーナーのID。
        /// </summary>
        public OwnerId OwnerId { get; set; }

        /// <summary>
        /// オーナーの名前。
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// オーナーの E-Mail。
        /// </summary>
        public string OwnerEmail { get; set; }

        /// <summary>
        /// ライセンスの再発行が発生していれば、再発行したライセンストークン。
        /// </summary>
        public string NewLicenseToken { get; set; }

        public string Url { get; set; }
    }
}
