/*
 * Exposes a rectangular block of spreadsheet cells through the same row and column cursor as the
 * CSV table. ReadFromClipboard loads the clipboard's XML Spreadsheet data into a workbook, takes
 * its first worksheet and uses the used-cell bounds as origin and size, so cursor position (0,0)
 * maps to the top-left used cell. Close runs the supplied cleanup once; for clipboard tables that
 * disposes the workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Aspose.Cells;
using DataStructure;

namespace Main.FileExchange.TableMaking
{
    internal class ExcelExchangeTable : IExchangeTable
    {
        private readonly Worksheet _sheet;
        /// <summary>
        /// Sheet offsets added to the cursor, because the used range need not start at the first
        /// row or column.
        /// </summary>
        private readonly int _startCol;
        private readonly int _startRow;

        /// <summary>
        /// Cleared after it runs, so repeated Close calls invoke it only once.
        /// </summary>
        private Action _closeAction;

        public int ColumnCount { get; }
        public int RowCount { get; }

        public int CurrentColumn { get; set; }
        public int CurrentRow { get; set; }

        public ExcelExchangeTable(Worksheet sheet, int startCol, int startRow, int columnCount, int rowCount, Action closeAction = null)
        {
            _sheet = sheet;
            _startCol = startCol;
            _startRow = startRow;
            ColumnCount = columnCount;
            RowCount = rowCount;
            _closeAction = closeAction;
        }

        /// <summary>
        /// Returns null when the clipboard has no such data or it is not a MemoryStream.
        /// </summary>
        public static MemoryStream GetSpreadsheetMemoryStream()
        {
            // クリップボードから、XMLスプレッドシートのデータを取り出す
            return Clipboard.GetData("XML Spreadsheet") as MemoryStream;
        }

        public static ExcelExchangeTable ReadFromClipboard()
        {
            // クリップボードから、XMLスプレッドシートのデータを取り出す
            var ms = GetSpreadsheetMemoryStream();

            // With no spreadsheet data on the clipboard, the caller gets null instead of a table.
            if (ms == null)
                return null;

            // XMLスプレッドフォーマットのデータを開く
            var lo = new LoadOptions(LoadFormat.SpreadsheetML);
            var wb = new Workbook(ms, lo);

            var ws = wb.Worksheets.First();

            var cells = ws.Cells;
            var startCol = cells.MinColumn;
            var startRow = cells.MinRow;

            var endCol = cells.MaxColumn;
            var endRow = cells.MaxRow;

            // Bounds are inclusive, hence the +1: cells used from C2 to E10 give startCol 2,
            // startRow 1, 3 columns and 9 rows.
            var columnCount = endCol - startCol + 1;
            var rowCount = endRow - startRow + 1;

            // The workbook stays open because _sheet belongs to it; the close action disposes it
            // later.
            return new ExcelExchangeTable(ws, startCol, startRow, columnCount, rowCount, () => wb.Dispose());
        }

        public void SetupField(IField field)
        {
            var analyzer = new ExcelCellFormatAnalyzer();

            var col = _startCol + CurrentColumn;
            // Skips the block's first row as a header and feeds each cell below it in the current
            // column to the analyzer.
            for (var row = _startRow + 1; row < _startRow + RowCount; row++)
            {
                var cell = _sheet.Cells[row, col];

                analyzer.AddCell(cell);
            }

            analyzer.SetupField(field);
        }

        private Cell GetCurrentCell()
        {
            var row = _startRow + CurrentRow;
            var col = _startCol + CurrentColumn;
            var cell = _sheet.Cells[row, col];

            // Cells holding an error value are treated as empty, so the getters below return null
            // for them.
            return cell.IsErrorValue ? null : cell;
        }

        public string GetCellString()
        {
            return GetCurrentCell()?.DisplayStringValue;
        }

        public double? GetCellDouble(IField field)
        {
            var cell = GetCurrentCell();
            if (cell == null)
                return null;

            // If reading the value throws CellsException, the cell is reported as having no
            // number.
            try
            {
                return cell.DoubleValue;
            }
            catch (CellsException)
            {
                return null;
            }
        }

        public DateTime? GetCellDateTime()
        {
            var cell = GetCurrentCell();
            if (cell == null)
                return null;

            try
            {
                // If reading the value throws CellsException, the cell is reported as having no
                // date.
                return cell.DateTimeValue;
            }
            catch (CellsException)
            {
                return null;
            }
        }

        public void Close()
        {
            _closeAction?.Invoke();
            _closeAction = null;
        }
    }
}
