/*
 * Holds a filled workbook and the index of its output sheet. For preview, it saves the book once
 * to a uniquely named XPS file in the temp directory and keeps that file open. Disposing closes
 * the document and deletes the file.
 */
using Aspose.Cells;
using Main.Data;
using System;
using System.IO;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using UtilitiesLib.IO;

namespace Main.Output
{
    /// <summary>
    /// 帳票出力結果
    /// </summary>
    public class ExtractorResult : IDisposable
    {
        public Workbook Workbook { get; }
        public int OutputSheetIndex { get; }

        private string _xpsPath;
        // Held as IDisposable, not XpsDocument, so that the result (and the extraction that makes
        // it) can be used where the XPS assembly is not at hand; only the preview needs it.
        private IDisposable _xps;

        public ExtractorResult(Workbook workbook, int outputSheetIndex)
        {
            Workbook = workbook;
            OutputSheetIndex = outputSheetIndex;
        }

        /// <summary>
        /// The first call saves and opens the file for reading, and later calls reuse the same
        /// document.
        /// </summary>
        public FixedDocumentSequence GetPreviewDocument()
        {
            if (null == _xps)
            {
                _xpsPath = GetExtractedXpsPath();
                Workbook.Save(_xpsPath, SaveFormat.Xps);
                _xps = new XpsDocument(_xpsPath, FileAccess.Read);
            }

            return ((XpsDocument)_xps).GetFixedDocumentSequence();
        }

        /// <summary>
        /// Starts from the current UTC tick count and increments it until no file with that name
        /// exists.
        /// </summary>
        public static string GetExtractedXpsPath()
        {
            string tempDir = AppData.TempDirInfo.TempDir;
            long time = DateTime.UtcNow.Ticks;
            while (true)
            {
                string path = Path.Combine(tempDir, $"extracted{time}.xps");
                if (!File.Exists(path))
                {
                    return path;
                }

                time++;
            }
        }

        /// <summary>
        /// Returns null when GetExistentSheetIndex reports a negative index.
        /// </summary>
        public Worksheet GetOutputWorksheet()
        {
            var sheets = Workbook.Worksheets;
            int index = WorkbookManipulator.GetExistentSheetIndex(sheets, OutputSheetIndex);
            return index < 0 ? null : sheets[index];
        }

        /// <summary>
        /// The document is closed before the file is deleted; the path is null if no preview was
        /// made.
        /// </summary>
        public void Dispose()
        {
            _xps?.Dispose();
            FileUtility.SafeDeleteFile(_xpsPath);
        }
    }
}
