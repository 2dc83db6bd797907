/*
 * Output start choices: what happens after output, how the file is named, and the output target,
 * where OutputType.None carries no display name unlike the others.
 */
using CommonData;

namespace Main.Output.Starting
{
    public enum OperationAfterOutput
    {
        Nothing,
        OpenFolder,
        OpenFile,
    }

    public enum OutputFileNameType
    {
        [Name("テーブル名")]
        TableName,
        [Name("レコード名")]
        RecordName,
        [Name("テンプレート名")]
        TemplateName,
        [Name("カスタム")]
        Custom,
    }

    public enum OutputType
    {
        None,
        [Name("プリンター")]
        Printer,
        [Name("Excel")]
        Excel,
        [Name("PDF")]
        Pdf,
        [Name("HTML")]
        Html,
    }
}
