/*
 * Import encodings; Auto is 0, while UTF-8 and Shift-JIS match the ExportCharCode values.
 */
using CommonData;
using UiSupporting;

namespace Main.FileExchange.Import
{
    public enum ImportCharCode
    {
        [Name("自動判定")]
        Auto = 0,
        [Name("UTF8")]
        Utf8 = 1,
        [Name("Shift-JIS")]
        ShiftJis = 2
    }
}
