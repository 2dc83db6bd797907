/*
 * Import formats; Auto chooses by file extension, while Csv and Tsv match the ExportFormat values.
 */
using CommonData;
using UiSupporting;

namespace Main.FileExchange.Import
{
    public enum ImportFormat
    {
        [Name("拡張子から自動判定")]
        Auto = 0,
        [Name("CSV(カンマ区切り)")]
        Csv = 1,
        [Name("TSV(タブ区切り)")]
        Tsv = 2
    }
}
