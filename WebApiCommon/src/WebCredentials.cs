using WebApiCommon.License;

namespace WebApiCommon
{
    /// <summary>
    /// WebAPI での端末認証情報。DataStructure.Net.SecureTerminal が作成する。
    /// Value1 は時刻の種を隠した値、Value2 はその種とパスから求めた値（パスがなければ null）。
    /// </summary>
    public class WebCredentials
    {
        public long Terminal { get; set; }

        public long Value1 { get; set; }

        public long[] Value2 { get; set; }

        public TerminalId GetTerminalId()
        {
            return TerminalId.Get(Terminal);
        }
    }
}
