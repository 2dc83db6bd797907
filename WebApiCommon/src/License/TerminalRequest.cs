namespace WebApiCommon.License
{
    /// <summary>
    /// 端末向けのウェブAPIライセンスサーバコマンド用リクエスト構造体。
    /// オーナー操作に関しては OwnerRequest が使われる。
    /// </summary>
    public class TerminalRequest : WebApiRequest
    {
        /// <summary>
        /// そのリクエストをした端末のID。
        /// </summary>
        public TerminalId Requester { get; set; }

        public long[] Dps { get; set; }

        /// <summary>
        /// クライアント側が受け取った再認証IDテキストそのもの。
        /// </summary>
        public string ReCertCode { get; set; }
        
        /// <summary>
        /// クライアント側が送信したPC固有文字列。
        /// </summary>
        public string PcId { get; set; }
        
        /// <summary>
        /// 端末の名前。
        /// </summary>
        public string TerminalName { get; set; }

        /// <summary>
        /// オーナーのユーザ名。
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// オーナーのユーザメールアドレス。
        /// </summary>
        public string OwnerEmail { get; set; }

        /// <summary>
        /// ライセンスID。
        /// </summary>
        public LicenseId LicenseId { get; set; }
        
        /// <summary>
        /// ライセンストークン。
        /// </summary>
        public string LicenseToken { get; set; }
        
        /// <summary>
        /// Sent together with LicenseToken; both are plain strings carried unchanged by this type.
        /// </summary>
        public string LicenseTokenOrg { get; set; }
        
        /// <summary>
        /// 外すライセンスのID。
        /// </summary>
        public LicenseId DiscardingLicense { get; set; }
        
        /// <summary>
        /// 配布するオプションID。AssignOption 操作で使用。
        /// </summary>
        public OptionId OptionId { get; set; }

        /// <summary>
        /// サーバがメールを送信しないようにする。
        /// </summary>
        public bool NoMail { get; set; }
    }
}
