/*
 * Export file formats, CSV or TSV, plus which records an export covers.
 */
using CommonData;
using UiSupporting;

namespace Main.FileExchange.Export
{
    public enum ExportFormat
    {
        [Name("CSV(カンマ区切り)")]
        Csv = 1,
        [Name("TSV(タブ区切り)")]
        Tsv = 2
    }
    public enum ExportTarget
    {
        AllRecords,
        ShownRecords,
        SelectedRecords,
    }
}
