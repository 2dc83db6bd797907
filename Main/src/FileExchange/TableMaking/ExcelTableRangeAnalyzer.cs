/*
 * Guesses the rectangular cell range of a table on a worksheet by trying three searches in order
 * and taking the first non-null result: registered named ranges and tables, then rectangles
 * outlined by cell borders, then the dense core of the data cells. The border search scans cells
 * row by row for top-left corners. From each corner it follows the top edge, both side edges and
 * the bottom edge, and marks accepted rectangles in a map so their inner cells are not tried again
 * as corners. Every candidate goes through Result.Get, which rejects ranges of a single row or a
 * single column.
 */
using Aspose.Cells;

namespace Main.FileExchange.TableMaking {
    internal class ExcelTableRangeAnalyzer {
        #region ■ インスタンス変数

        private readonly Workbook _workbook;

        #endregion

        #region ■ コンストラクター

        public ExcelTableRangeAnalyzer(Workbook workbook) {
            _workbook = workbook;
        }

        #endregion

        #region ■ メソッド

        /// <summary>
        /// テーブルのセル範囲を推測し、該当した場合は、その範囲を、該当なしの場合は null を返します。
        /// </summary>
        /// <param name="sheetIndex">ワークシートのインデックス</param>
        /// <returns>範囲を示す Result 型。該当なしの場合は、 null</returns>
        public Result Analyze(int sheetIndex) {
            var sheets = _workbook.Worksheets;
            // The border and data searches read the active sheet, while FindTable filters by
            // sheetIndex and every Result records sheetIndex.
            var sheet = sheets[sheets.ActiveSheetIndex];
            return FindTable(sheets, sheetIndex) ?? FindBorders(sheet, sheetIndex) ?? FindDataCells(sheet, sheetIndex);
        }

        /// <summary>
        /// テーブルが登録されている場合は、その範囲を返す。そうでなければ、 null。
        /// </summary>
        private static Result FindTable(WorksheetCollection sheets, int sheetIndex) {
            // Keeps the range with the most cells on the requested sheet; because the comparison
            // is strict, the first one found wins a tie.
            var maxCount = -1;
            Result maxResult = null;

            var ranges = sheets.GetNamedRangesAndTables();
            if (ranges != null) {
                foreach (var range in ranges) {
                    if (range.Worksheet.Index == sheetIndex && maxCount < range.CellCount) {
                        // Turns counts into inclusive end indices: FirstRow 2 with RowCount 5 ends
                        // at row 6.
                        var result = Result.Get(sheetIndex, range.FirstRow, range.FirstColumn, range.FirstRow + range.RowCount - 1, range.FirstColumn + range.ColumnCount - 1);
                        if (result != null) {
                            maxCount = range.CellCount;
                            maxResult = result;
                        }
                    }
                }
            }

            return maxResult;
        }

        /// <summary>
        /// ワークシートの各セルを調べ、左上角を見つけたら、右下角を求め、面積が最大の物を返す。
        /// 該当しなかった場合は、 null。
        /// </summary>
        private static Result FindBorders(Worksheet sheet, int sheetIndex) {
            Result maxResult = null;
            var cells = sheet.Cells;
            var maxRow = cells.MaxRow;
            var maxCol = cells.MaxColumn;
            // Holds one flag per cell up to the last used row and column.
            var usedMap = new bool[maxRow + 1, maxCol + 1];

            for (var r = 0; r <= maxRow; r++) {
                for (var c = 0; c <= maxCol; c++) {
                    if (!usedMap[r, c] && IsLeftTopCorner(cells[r, c])) {
                        var rect = FindRectangle(sheetIndex, cells, r, c, usedMap);
                        if (rect != null) {
                            // The strict comparison keeps the first rectangle of the largest area
                            // in row-major order.
                            if ((maxResult?.Size ?? 0) < rect.Size) {
                                maxResult = rect;
                            }
                        }
                    }
                }
            }

            return maxResult;
        }

        /// <summary>
        /// 横方向と縦方向のフチ情報、及び、それらの交差点を調べ、条件を満たしている四角形の範囲を返す。
        /// 該当しなかった場合は、 null。
        /// </summary>
        private static Result FindRectangle(int sheetIndex, Cells cells, int topRow, int leftCol, bool[,] usedMap) {
            // The edges are checked in the order top, left, right, bottom. Any failure returns
            // null and leaves usedMap unchanged.
            var rightCol = FindRightTopCorner(cells, topRow, leftCol);
            if (rightCol < 0) return null;

            var leftBottomCorner = FindLeftBottomCorner(cells, topRow, leftCol);
            if (leftBottomCorner < 0) return null;

            // FindRightBottomCorner(cells, topRow, rightCol) と FindLeftBottomCorner(cells, topRow, leftCol) は同じ結果になる想定
            var bottomRow = FindRightBottomCorner(cells, topRow, rightCol);
            if (bottomRow < 0) return null;
            // The left and right edges must end on the same row.
            if (leftBottomCorner != bottomRow) return null;

            if (!CheckBottomBorder(cells, bottomRow, leftCol, rightCol)) return null;

            for (var r = topRow; r <= bottomRow; r++) {
                for (var c = leftCol; c <= rightCol; c++) {
                    usedMap[r, c] = true;
                }
            }
            return Result.Get(sheetIndex, topRow, leftCol, bottomRow, rightCol);
        }

        /// <summary>
        /// topRow の横方向にフチが連続している間の列インデックスを返す。
        /// フチが切れた場合は、最後のセルが right を持っていれば、その列インデックスを返す。
        /// 不正な情報(上に隣接するセルに縦線がついている、線無しなど)の場合は、 -1 を返す。
        /// </summary>
        private static int FindRightTopCorner(Cells cells, int topRow, int leftCol) {
            // res holds a column only while the last cell examined has a right border, because it
            // is reset at each step. The result is therefore the last cell of the unbroken top
            // border, and only if that cell has a right border. For example, top borders on C to F
            // with a right border on F return F; with the right border on E instead, the result is
            // -1.
            var res = -1;
            var maxCol = cells.MaxColumn;
            for (var col = leftCol; col <= maxCol; col++) {
                // A left or right border on the cell above any column of the top edge rejects the
                // whole rectangle.
                if (topRow > 0) {
                    var aboveCell = new CellBorder(cells[topRow - 1, col]);
                    if (aboveCell.HasLeft || aboveCell.HasRight) return -1;
                }

                var cellBorder = new CellBorder(cells[topRow, col]);
                if (!cellBorder.HasTop) return res;

                res = -1;
                if (cellBorder.HasRight) {
                    res = col;
                }
            }
            return res;
        }

        /// <summary>
        /// leftCol の縦方向にフチが連続している間の行インデックスを返す。
        /// フチが切れた場合は、最後のセルが bottom を持っていれば、その行インデックスを返す。
        /// 不正な情報(左に隣接するセルに横線がついている、線無しなど)の場合は、 -1 を返す。
        /// </summary>
        private static int FindLeftBottomCorner(Cells cells, int topRow, int leftCol) {
            // Follows the left edge the same way: it goes on while cells have a left border and
            // returns the last row only if that row has a bottom border. A top or bottom border on
            // the cell to the left rejects it.
            var res = -1;
            var maxRow = cells.MaxRow;
            for (var row = topRow; row <= maxRow; row++) {
                if (leftCol > 0) {
                    var beforeCell = new CellBorder(cells[row, leftCol - 1]);
                    if (beforeCell.HasTop || beforeCell.HasBottom) return -1;
                }

                var cellBorder = new CellBorder(cells[row, leftCol]);
                if (!cellBorder.HasLeft) return res;

                res = -1;
                if (cellBorder.HasBottom) {
                    res = row;
                }
            }
            return res;
        }

        /// <summary>
        /// rightCol の縦方向にフチが連続している間の行インデックスを返す。
        /// フチが切れた場合は、最後のセルが bottom を持っていれば、その行インデックスを返す。
        /// 不正な情報(右に隣接するセルに横線がついている、線無しなど)の場合は、 -1 を返す。
        /// </summary>
        private static int FindRightBottomCorner(Cells cells, int topRow, int rightCol) {
            var res = -1;
            var maxRow = cells.MaxRow;
            // The last used column has no neighbour to its right to check.
            var notEdge = rightCol < cells.MaxColumn;
            for (var row = topRow; row <= maxRow; row++) {
                if (notEdge) {
                    var afterCell = new CellBorder(cells[row, rightCol + 1]);
                    if (afterCell.HasTop || afterCell.HasBottom) return -1;
                }

                var cellBorder = new CellBorder(cells[row, rightCol]);
                if (!cellBorder.HasRight) return res;

                res = -1;
                if (cellBorder.HasBottom) {
                    res = row;
                }
            }
            return res;
        }

        /// <summary>
        /// leftCol から rightCol までの bottomRow を底辺とした borders.BorderType.BottomBorder がついているかを調べる。
        /// </summary>
        private static bool CheckBottomBorder(Cells cells, int bottomRow, int leftCol, int rightCol) {
            // The bottom border must be unbroken across the full width.
            for (var col = leftCol; col <= rightCol; col++) {
                var cellBorder = new CellBorder(cells[bottomRow, col]);
                if (!cellBorder.HasBottom) 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Left と Top が付いていて、左隣のセルに横線が、上隣のセルに縦線が付いていない cell の場合に true を返す。
        /// </summary>
        private static bool IsLeftTopCorner(Cell cell) {
            // A corner needs its own left and top borders, and no line running into it from the
            // cell on its left or the cell above.
            var cellBorder = new CellBorder(cell);
            if (!cellBorder.HasLeft || !cellBorder.HasTop) return false;

            if (cell.Column > 0) {
                var beforeCell = new CellBorder(cell.Worksheet.Cells[cell.Row, cell.Column - 1]);
                if (beforeCell.HasTop || beforeCell.HasBottom) return false;
            }

            if (cell.Row > 0) {
                var aboveCell = new CellBorder(cell.Worksheet.Cells[cell.Row - 1, cell.Column]);
                if (aboveCell.HasLeft || aboveCell.HasRight) return false;
            }

            return true;
        }

        /// <summary>
        /// 罫線もテーブル範囲指定もない場合は、中央付近のデータセルの範囲を返す。
        /// </summary>
        private Result FindDataCells(Worksheet sheet, int sheetIndex) {
            // Starts from the bounds of the used data and trims edge rows, then edge columns,
            // whose filled span is at most half the width or height. For example, with data in
            // columns 0 to 9 (half is 5), a title row holding only column 0 has span 1 and is cut.
            var cells = sheet.Cells;
            var minCol = cells.MinDataColumn;
            var minRow = cells.MinDataRow;
            var maxCol = cells.MaxDataColumn;
            var maxRow = cells.MaxDataRow;

            // Negative bounds mean the sheet holds no data cells.
            if (minCol < 0 || minRow < 0 || maxCol < 0 || maxRow < 0) return null;

            var horzHalfDataSize = (maxCol - minCol + 1) / 2;
            // Trimming stops at the first row wider than half, and the loop bounds keep at least
            // one row; the same holds for the bottom rows and for the columns.
            for (var row = minRow; row < maxRow; row++) {
                if (HorizontalDataCells(cells, row, minCol, maxCol) > horzHalfDataSize)
                    break;
                minRow = row + 1;
            }
            for (var row = maxRow; row > minRow; row--) {
                if (HorizontalDataCells(cells, row, minCol, maxCol) > horzHalfDataSize)
                    break;
                maxRow = row - 1;
            }

            // The column test uses the height that is left after the rows were trimmed.
            var vertHalfDataSize = (maxRow - minRow + 1) / 2;
            for (var col = minCol; col < maxCol; col++) {
                if (VerticalDataCells(cells, col, minRow, maxRow) > vertHalfDataSize)
                    break;
                minCol = col + 1;
            }
            for (var col = maxCol; col > minCol; col--) {
                if (VerticalDataCells(cells, col, minRow, maxRow) > vertHalfDataSize)
                    break;
                maxCol = col - 1;
            }

            // If trimming leaves one row or one column, Result.Get returns null and Analyze finds
            // nothing.
            return Result.Get(sheetIndex, minRow, minCol, maxRow, maxCol);
        }

        /// <summary>
        /// 行方向のセルで有効な連続セル数を返します。
        /// </summary>
        private static int HorizontalDataCells(Cells cells, int row, int startCol, int endCol) {
            // Measures the span from the first to the last non-blank cell, counting any blanks in
            // between. A fully blank range still gives 1, because the last cell is never tested
            // once the start has moved up to it.
            for (var col = startCol; col < endCol; col++) {
                if (!IsNullData(cells, row, col))
                    break;
                startCol = col + 1;
            }
            for (var col = endCol; col > startCol; col--) {
                if (!IsNullData(cells, row, col))
                    break;
                endCol = col - 1;
            }
            return endCol - startCol + 1;
        }

        /// <summary>
        /// 列方向のセルで有効な連続セル数を返します。
        /// </summary>
        private static int VerticalDataCells(Cells cells, int col, int startRow, int endRow) {
            // Does the same for a column, with the same span rule and the same minimum of 1.
            for (var row = startRow; row < endRow; row++) {
                if (!IsNullData(cells, row, col))
                    break;
                startRow = row + 1;
            }
            for (var row = endRow; row > startRow; row--) {
                if (!IsNullData(cells, row, col))
                    break;
                endRow = row - 1;
            }
            return endRow - startRow + 1;
        }

        /// <summary>
        /// セルの値が空白か調べる。
        /// </summary>
        private static bool IsNullData(Cells cells, int row, int col) {
            // Whether a cell is blank is decided by its value type alone.
            return cells[row, col].Type == CellValueType.IsNull;
        }

        #endregion

        /// <summary>
        /// Holds the inclusive, zero-based corners of a guessed range on one sheet.
        /// </summary>
        public class Result {
            public int SheetIndex {
                get;
                private set;
            }

            public int StartRow {
                get;
                private set;
            }

            public int StartCol {
                get;
                private set;
            }

            public int EndRow {
                get;
                private set;
            }

            public int EndCol {
                get;
                private set;
            }

            /// <summary>
            /// For example, rows 2 to 4 and columns 1 to 3 give 9.
            /// </summary>
            public int Size {
                get {
                    return (EndRow - StartRow + 1) * (EndCol - StartCol + 1);
                }
            }

            /// <summary>
            /// Returns null for any negative index, for reversed bounds, or for fewer than two rows
            /// or columns, e.g. rows 3 to 3.
            /// </summary>
            public static Result Get(int sheetIndex, int startRow, int startCol, int endRow, int endCol) {
                if (startCol < 0 || startRow < 0 || endCol < 0 || endRow < 0) return null;
                if (endCol - startCol < 1 || endRow - startRow < 1) return null;
                return new Result { SheetIndex = sheetIndex, StartRow = startRow, StartCol = startCol, EndRow = endRow, EndCol = endCol };
            }
        }
    }
}
