/*
 * Export text encodings, numbered from one: UTF-8 or Shift-JIS.
 */
using CommonData;
using UiSupporting;

namespace Main.FileExchange.Export
{
    public enum ExportCharCode
    {
        [Name("UTF8")]
        Utf8 = 1,
        [Name("Shift-JIS")]
        ShiftJis = 2
    }
}
