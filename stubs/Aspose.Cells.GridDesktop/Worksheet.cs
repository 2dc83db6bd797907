// Stand-in for Aspose.Cells.GridDesktop (a paid package that is not used), written from its callers in
// Main: a grid sheet over an Aspose.Cells stand-in sheet, with the grid's focus, selection, zoom,
// merges, read-only cells and a hit test from the row heights and column widths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aspose.Cells.GridDesktop.Data;
using AC = Aspose.Cells;

namespace Aspose.Cells.GridDesktop
{
    public class Worksheet
    {
        // Size of the row and column headers in pixels at 100 %.
        private const int RowHeaderWidth = 40;
        private const int ColumnHeaderHeight = 20;

        private readonly GridDesktop _desktop;
        private readonly List<CellRange> _selection = new List<CellRange>();
        private int _focusedRow;
        private int _focusedColumn;

        internal Worksheet(GridDesktop desktop, AC.Worksheet sheet)
        {
            _desktop = desktop;
            Sheet = sheet;
            Cells = new GridCells(this, sheet.Cells);
            RowsCount = Math.Max(sheet.Cells.MaxRow, 0) + 1;
            ColumnsCount = Math.Max(sheet.Cells.MaxColumn, 0) + 1;
        }

        internal AC.Worksheet Sheet { get; }

        internal HashSet<(int Row, int Column)> ProtectedCells { get; } = new HashSet<(int, int)>();

        internal bool AllCellsReadonly { get; private set; }

        public GridCells Cells { get; }

        public int Index => Sheet.Index;

        public string Name => Sheet.Name;

        public int RowsCount { get; set; }

        public int ColumnsCount { get; set; }

        /// <summary>Zoom in percent.</summary>
        public int Zoom { get; set; } = 100;

        public GridCell GetFocusedCell() => Cells[_focusedRow, _focusedColumn];

        public void SetFocusedCell(int row, int column)
        {
            _focusedRow = row;
            _focusedColumn = column;
            _selection.Clear();
            _selection.Add(MergeOf(row, column) ?? new CellRange(this, row, column, row, column));
            _desktop.OnFocusedCellChanged(GetFocusedCell());
            _desktop.OnSelectedCellRangeChanged();
        }

        public ArrayList GetAllSelectedRanges() => new ArrayList(_selection);

        public void ClearSelection()
        {
            _selection.Clear();
        }

        public void SetAllCellsReadonly()
        {
            AllCellsReadonly = true;
        }

        private List<CellRange> Merges => Sheet.Cells.MergedCells
            .Select(area => new CellRange(this, area.StartRow, area.StartColumn, area.EndRow, area.EndColumn)).ToList();

        private CellRange MergeOf(int row, int column) => Merges.FirstOrDefault(range => range.Contains(row, column));

        public CellRange GetMerge(int index) => Merges[index];

        /// <summary>Index of the merged block holding the location, or -1.</summary>
        public int MergeFocused(CellLocation location) => Merges.FindIndex(range => range.Contains(location.Row, location.Column));

        public bool CellInMerged(CellLocation location) => MergeFocused(location) >= 0;

        /// <summary>Whether the whole range lies in one merged block.</summary>
        public bool CellRangeInMerge(CellRange range) => Merges.Any(merge =>
            merge.Contains(range.StartRow, range.StartColumn) && merge.Contains(range.EndRow, range.EndColumn));

        public void Merge(CellRange range)
        {
            Sheet.Cells.Merge(range.StartRow, range.StartColumn, range.Rows, range.Columns);
        }

        public void Unmerge(CellLocation location)
        {
            var merge = MergeOf(location.Row, location.Column);
            if (merge != null) Sheet.Cells.Unmerge(merge.StartRow, merge.StartColumn, merge.Rows, merge.Columns);
        }

        /// <summary>The cell under a point of the control (in pixels), or -1 for a header or beyond the sheet.</summary>
        public CellLocation GetCellLocationByClientPoint(Point point)
        {
            double scale = Zoom / 100d;
            int row = -1;
            double y = ColumnHeaderHeight * scale;
            for (int r = 0; r < RowsCount && point.Y >= y; r++)
            {
                y += Sheet.Cells.GetRowHeight(r) * 96 / 72 * scale;
                if (point.Y < y) row = r;
            }
            int column = -1;
            double x = RowHeaderWidth * scale;
            for (int c = 0; c < ColumnsCount && point.X >= x; c++)
            {
                x += Sheet.Cells.GetColumnWidthPixel(c) * scale;
                if (point.X < x) column = c;
            }
            return new CellLocation(row, column);
        }
    }
}
