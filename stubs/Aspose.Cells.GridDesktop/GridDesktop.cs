// Stand-in for Aspose.Cells.GridDesktop (a paid package that is not used), written from its callers in
// Main. The control draws nothing: it holds its sheets in an Aspose.Cells stand-in workbook, keeps
// focus, selection and zoom, and raises the events its callers listen to.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aspose.Cells.GridDesktop.Data;
using AC = Aspose.Cells;

namespace Aspose.Cells.GridDesktop
{
    /// <summary>Stand-in: the licence is not read or checked; the stand-in needs none.</summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
        }
    }

    public enum FileFormatType
    {
        Xlsx,
    }

    public class WorkBookEvents : EventArgs
    {
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(GridCell cell)
        {
            Cell = cell;
        }

        public GridCell Cell { get; }
    }

    public class CellRangeEventArgs : EventArgs
    {
    }

    public class GridDesktop : Control
    {
        private int _activeSheetIndex;

        public GridDesktop()
        {
            Load(new AC.Workbook());
        }

        internal AC.Workbook Workbook { get; private set; }

        public WorksheetCollection Worksheets { get; private set; }

        public bool SheetsBarVisible { get; set; } = true;

        public System.Drawing.Font DefaultCellFont { get; } = new System.Drawing.Font(FontFamily.GenericSansSerif, 11);

        public event EventHandler<WorkBookEvents> FinishLoadFile;
        public event EventHandler<WorkBookEvents> FinishCalculate;
        public event EventHandler<CellEventArgs> FocusedCellChanged;
        public event EventHandler<CellEventArgs> CellDoubleClick;
        public event EventHandler<CellRangeEventArgs> SelectedCellRangeChanged;
        public event EventHandler SelectedSheetIndexChanged;

        public int ActiveSheetIndex
        {
            get => _activeSheetIndex;
            set
            {
                if (_activeSheetIndex == value) return;
                _activeSheetIndex = value;
                Workbook.Worksheets.ActiveSheetIndex = value;
                SelectedSheetIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Worksheet GetActiveWorksheet() => Worksheets.Count == 0 ? null : Worksheets[_activeSheetIndex];

        private void Load(AC.Workbook workbook)
        {
            Workbook?.Dispose();
            Workbook = workbook;
            Worksheets = new WorksheetCollection(this);
            _activeSheetIndex = workbook.Worksheets.ActiveSheetIndex;
        }

        /// <summary>Empties the grid: one blank sheet.</summary>
        public void Clear()
        {
            Load(new AC.Workbook());
        }

        public void ImportExcelFile(Stream stream)
        {
            Load(new AC.Workbook(stream, new AC.LoadOptions()));
            FinishLoadFile?.Invoke(this, new WorkBookEvents());
            FinishCalculate?.Invoke(this, new WorkBookEvents());
        }

        /// <summary>
        /// The format argument is ignored and the file is always saved as xlsx. The library's
        /// control writes the format it is given.
        /// </summary>
        public void ExportExcelFile(Stream stream, FileFormatType fileFormatType)
        {
            Workbook.Save(stream, AC.SaveFormat.Xlsx);
        }

        /// <summary>A copy of the grid's workbook.</summary>
        public AC.Workbook GetWorkbook()
        {
            var workbook = new AC.Workbook();
            workbook.Copy(Workbook);
            return workbook;
        }

        internal void OnFocusedCellChanged(GridCell cell) => FocusedCellChanged?.Invoke(this, new CellEventArgs(cell));

        internal void OnSelectedCellRangeChanged() => SelectedCellRangeChanged?.Invoke(this, new CellRangeEventArgs());

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            CellDoubleClick?.Invoke(this, new CellEventArgs(GetActiveWorksheet()?.GetFocusedCell()));
        }
    }

    public class WorksheetCollection
    {
        private readonly GridDesktop _desktop;
        private readonly List<Worksheet> _sheets;

        internal WorksheetCollection(GridDesktop desktop)
        {
            _desktop = desktop;
            _sheets = desktop.Workbook.Worksheets.Select(sheet => new Worksheet(desktop, sheet)).ToList();
        }

        public int Count => _sheets.Count;

        public Worksheet this[int index] => _sheets[index];

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(_desktop, _desktop.Workbook.Worksheets.Add(name));
            _sheets.Add(sheet);
            return sheet;
        }

        public void Clear()
        {
            _desktop.Workbook.Worksheets.Clear();
            _sheets.Clear();
        }
    }

    public class CellLocation
    {
        public CellLocation(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; set; }

        public int Column { get; set; }
    }

    /// <summary>An inclusive block of cells.</summary>
    public class CellRange
    {
        internal CellRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            Worksheet = worksheet;
            StartRow = startRow;
            StartColumn = startColumn;
            EndRow = endRow;
            EndColumn = endColumn;
        }

        public Worksheet Worksheet { get; }
        public int StartRow { get; }
        public int StartColumn { get; }
        public int EndRow { get; }
        public int EndColumn { get; }
        public int Rows => EndRow - StartRow + 1;
        public int Columns => EndColumn - StartColumn + 1;

        internal bool Contains(int row, int column) =>
            StartRow <= row && row <= EndRow && StartColumn <= column && column <= EndColumn;
    }
}
