using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows.Xps;
using Aspose.Cells;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Impl;
using UiSupporting;
using UtilitiesLib.IO;

namespace Main.Output.Starting
{
    /// <summary>
    /// Sends each extracted result to the chosen output: a file (Excel, PDF, HTML) in the output
    /// folder, or the printer. RecordOutputHelper sets Record and Result and calls Run once a
    /// record (or a label sheet).
    /// </summary>
    internal class RecordOutputRunner
    {
        public OutputType OutputType { get; set; }
        public UiGlobal UiGlobal { get; set; }
        public IDatabase Db { get; set; }
        public OutputTemplateData TemplateData { get; set; }
        public OutputOptionData OptionData { get; set; }
        public CellDataExtractor Extractor { get; set; }

        /// <summary>出力中のレコード (ラベルではそのシートの先頭レコード)</summary>
        public IRootRecord Record { get; set; }

        /// <summary>出力中の抽出結果</summary>
        public ExtractorResult Result { get; set; }

        private string _folder;
        private PrintQueue _printQueue;
        private PrintTicket _printTicket;
        private readonly List<string> _outputPaths = new List<string>();

        /// <summary>出力したファイルのパス</summary>
        public IReadOnlyList<string> OutputPaths => _outputPaths;

        /// <summary>
        /// Prepares the output target: the printer, or the output folder. False (with a message)
        /// when it can't be used.
        /// </summary>
        public bool Setup()
        {
            if (OutputType == OutputType.Printer)
            {
                (_printQueue, _printTicket) = OptionData.GetQueueAndTicket(true);
                if (_printQueue == null)
                {
                    UiGlobal?.ShowMessage("プリンターが見つかりません。");
                    return false;
                }
                return true;
            }

            _folder = OptionData.FolderReal;
            try
            {
                Directory.CreateDirectory(_folder);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                UiGlobal?.ShowMessage($"出力先フォルダが作成できません。\n{_folder}");
                return false;
            }
        }

        /// <summary>
        /// Outputs the current Result. Returns an error message, or null when it went well.
        /// </summary>
        public string Run(CalculationContextInfo contextInfo)
        {
            using (Result)
            {
                try
                {
                    if (OutputType == OutputType.Printer)
                    {
                        Print();
                        return null;
                    }

                    string fileName;
                    using (Db.BeginAccessLock())
                    {
                        fileName = GetFileName(OptionData.FileNameType, OutputType, TemplateData, Record, contextInfo);
                    }
                    var path = GetUniquePath(Path.Combine(_folder, fileName));
                    Result.Workbook.Save(path, GetSaveFormat(OutputType, TemplateData.ContainsMacro));
                    _outputPaths.Add(path);
                    return null;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PrintSystemException)
                {
                    return $"出力できませんでした。\n{e.Message}";
                }
            }
        }

        private void Print()
        {
            ShiftPrintPosition(Result, OptionData.BasePositionX, OptionData.BasePositionY);
            var document = Result.GetPreviewDocument();
            XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(_printQueue);
            if (_printTicket != null)
            {
                writer.Write(document, _printTicket);
            }
            else
            {
                writer.Write(document);
            }
        }

        /// <summary>
        /// The print position (基準位置, in millimetres) moves the output sheet's page by widening
        /// its left and top margins (centimetres).
        /// </summary>
        internal static void ShiftPrintPosition(ExtractorResult result, double basePositionX, double basePositionY)
        {
            var pageSetup = result.GetOutputWorksheet()?.PageSetup;
            if (pageSetup == null || (basePositionX == 0 && basePositionY == 0)) return;
            pageSetup.LeftMargin = Math.Max(0, pageSetup.LeftMargin + basePositionX / 10d);
            pageSetup.TopMargin = Math.Max(0, pageSetup.TopMargin + basePositionY / 10d);
        }

        /// <summary>
        /// Two outputs of the same name in one run don't overwrite each other: the later ones get
        /// " (2)", " (3)" ... (a file left from an earlier run is replaced).
        /// </summary>
        private string GetUniquePath(string path)
        {
            var result = path;
            for (int i = 2; _outputPaths.Contains(result); i++)
            {
                result = Path.Combine(Path.GetDirectoryName(path),
                    $"{Path.GetFileNameWithoutExtension(path)} ({i}){Path.GetExtension(path)}");
            }
            return result;
        }

        /// <summary>
        /// What the user asked for after the output: open the folder or the (first) file.
        /// </summary>
        public void RunFinalOperation()
        {
            if (OutputType == OutputType.Printer || _outputPaths.Count == 0) return;

            switch (OptionData.Operation)
            {
                case OperationAfterOutput.OpenFolder:
                    Process.Start(_folder);
                    break;
                case OperationAfterOutput.OpenFile:
                    Process.Start(_outputPaths[0]);
                    break;
            }
        }

        private static SaveFormat GetSaveFormat(OutputType outputType, bool containsMacro)
        {
            switch (outputType)
            {
                case OutputType.Pdf: return SaveFormat.Pdf;
                case OutputType.Html: return SaveFormat.Html;
                default: return WorkbookData.GetSaveFormat(containsMacro);
            }
        }

        private static string GetFileExt(OutputType outputType, bool containsMacro)
        {
            switch (outputType)
            {
                case OutputType.Pdf: return "pdf";
                case OutputType.Html: return "html";
                default: return WorkbookData.GetFileExt(containsMacro);
            }
        }

        /// <summary>
        /// The output file name (with extension) of one record. Called under the database access
        /// lock.
        /// </summary>
        public static string GetFileName(OutputFileNameType fileNameType, OutputType outputType, OutputTemplateData templateData, IRootRecord record, CalculationContextInfo calculationInfo)
        {
            string name;
            switch (fileNameType)
            {
                case OutputFileNameType.RecordName:
                    name = record?.GetCaptionName();
                    break;
                case OutputFileNameType.TemplateName:
                    name = templateData.DisplayName;
                    break;
                case OutputFileNameType.Custom:
                    name = CalculateCustomFileName(templateData, record, calculationInfo);
                    break;
                default:
                    name = templateData.TargetTable.Name;
                    break;
            }

            // An empty name (no caption, empty formula result) falls back to the table name.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = templateData.TargetTable.Name;
            }
            return $"{FileUtility.GetSafeFileName(name.Trim())}.{GetFileExt(outputType, templateData.ContainsMacro)}";
        }

        private static string CalculateCustomFileName(OutputTemplateData templateData, IRootRecord record, CalculationContextInfo calculationInfo)
        {
            if (string.IsNullOrEmpty(templateData.CustomFileNameFormula) || record == null) return null;

            var pack = new CalculationPack(templateData.TargetTable.Db, ExpressionType.CustomText, templateData.CustomFileNameFormula);
            var value = pack.CalculateCellValue(record, false, (INowGetter)null, calculationInfo);
            return value is Array array ? string.Join(" ", array.Cast<object>()) : value?.ToString();
        }
    }
}
