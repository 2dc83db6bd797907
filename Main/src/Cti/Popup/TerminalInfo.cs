namespace Main.Cti.Popup
{
    using Data;
    using WebApiCommon.License;

    /// <summary>
    /// 着信端末情報
    /// </summary>
    public class TerminalInfo
    {
        /// <summary>
        /// 作成者の端末Id
        /// </summary>
        public TerminalId TerminalId { get; set; }

        /// <summary>
        /// 作成者の端末名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// カレントの端末情報を作成
        /// </summary>
        public static TerminalInfo CreateCurrentInfo() => new TerminalInfo
        {
            TerminalId = AppData.GetTerminalId(true),
            Name = AppData.GetTerminalName(true)
        };
    }
}
