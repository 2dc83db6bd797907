/*
 * Saves the style of every grid cell on every sheet when it is constructed, and later writes those
 * saved styles back over one rectangular range or over all cells. Each sheet's styles are kept as
 * a row-by-column array of clones and looked up by the sheet's Index, so later edits to the grid
 * leave the saved styles unchanged.
 */
using System;
using Aspose.Cells.GridDesktop;

namespace Main.FileExchange.TableMaking {
    internal class GridCellStyleHolder {
        private readonly Style[][,] _styles;

        public GridCellStyleHolder(WorksheetCollection worksheets) {
            var count = worksheets.Count;
            _styles = new Style[count][,];
            for (var wsIdx = 0; wsIdx < count; wsIdx++) {
                var sheet = worksheets[wsIdx];
                var rowCount = sheet.RowsCount;
                var colCount = sheet.ColumnsCount;
                // Sized to the sheet's row and column counts at construction; later restores index
                // into it with the same grid coordinates.
                var styles = new Style[rowCount, colCount];
                for (var rowIdx = 0; rowIdx < rowCount; rowIdx++) {
                    for (var colIdx = 0; colIdx < colCount; colIdx++) {
                        var cell = sheet.Cells[rowIdx, colIdx];
                        var style = cell.Style;
                        styles[rowIdx, colIdx] = style.Clone();
                    }
                }

                _styles[wsIdx] = styles;
            }
        }

        /// <summary>
        /// The positions may be given in either order and the range is normalised. Both must be on
        /// the sheet of position1, and a null for either does nothing.
        /// </summary>
        public void CopyTo(CellPosition position1, CellPosition position2) {
            if (position1 == null || position2 == null) return;

            var startCol = Math.Min(position1.Location.Column, position2.Location.Column);
            var endCol = Math.Max(position1.Location.Column, position2.Location.Column);
            var startRow = Math.Min(position1.Location.Row, position2.Location.Row);
            var endRow = Math.Max(position1.Location.Row, position2.Location.Row);
            var sheet = position1.Sheet;
            var sheetIndex = sheet.Index;
            var gridCellStyleArray = _styles[sheetIndex];
            for (var rowIndex = startRow; rowIndex <= endRow; rowIndex++) {
                for (var colIndex = startCol; colIndex <= endCol; colIndex++) {
                    sheet.Cells[rowIndex, colIndex].SetStyle(gridCellStyleArray[rowIndex, colIndex]);
                }
            }
        }

        /// <summary>
        /// Restores up to each sheet's current RowsCount and ColumnsCount, which must not exceed
        /// the sizes saved at construction.
        /// </summary>
        public void ClearAllCells(WorksheetCollection worksheets) {
            var sheetCount = worksheets.Count;
            for (var sheetIndex = 0; sheetIndex < sheetCount; sheetIndex++) {
                var sheet = worksheets[sheetIndex];
                var gridCellStyleArray = _styles[sheet.Index];
                var rowCount = sheet.RowsCount;
                var colCount = sheet.ColumnsCount;
                for (var rowIndex = 0; rowIndex < rowCount; rowIndex++) {
                    for (var colIndex = 0; colIndex < colCount; colIndex++) {
                        sheet.Cells[rowIndex, colIndex].SetStyle(gridCellStyleArray[rowIndex, colIndex]);
                    }
                }
            }
        }
    }
}
