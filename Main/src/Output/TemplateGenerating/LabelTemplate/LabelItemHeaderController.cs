/*
 * Detects which column widths and row heights of the grid changed between a Begin and an End call,
 * and writes only those back into the column and row header items as millimetre sizes. Begin
 * snapshots widths in pixels and heights in the grid's own units. End compares fresh readings
 * against the snapshot, converts changed entries through CellColumnWidthSetter and
 * CellRowHeightSetter, and discards the snapshot on every exit, so each End needs its own
 * preceding Begin.
 */
using Aspose.Cells.GridDesktop;
using System;
using System.Linq;
using Aspose.Cells.GridDesktop.Data;
using Infragistics.Controls.Editors;
using Media = System.Windows.Media;

using System.Windows; 
using System.Windows.Controls;


namespace Main.Output.TemplateGenerating.LabelTemplate
{
    // 行・列ヘッダの管理
    internal class LabelItemHeaderController
    {
        private readonly LabelItemHeader _itemColumns;
        private readonly LabelItemHeader _itemRows;

        // 調整前の列幅(pixel)
        private int[] _oldColumns;

        // 調整前の行高(unit)
        private double[] _oldRows;

        public LabelItemHeaderController(LabelItemHeader itemColumns, LabelItemHeader itemRows)
        {
            _itemColumns = itemColumns;
            _itemRows = itemRows;
        }

        /// <summary>
        /// 操作開始時点。列幅・行高の旧値を保存する。
        /// </summary>
        public void Begin(GridCells cells)
        {
            // Records only as many columns and rows as the header items hold, starting from index
            // 0.
            _oldColumns = GetColumnsPix(cells, _itemColumns.Count);
            _oldRows = GetRowsUnit(cells, _itemRows.Count);
        }

        /// <summary>
        /// 操作終了。列幅・行高を変更した項目だけmm単位で書き戻す。
        /// </summary>
        /// <returns>値を1つでも変えていたらtrue</returns>
        public bool End(GridCells cells, Point visualFactor)
        {
            try
            {
                // An End without a matching Begin, or a second End, returns false and changes
                // nothing.
                if (_oldColumns == null || _oldRows == null)
                {
                    return false;
                }

                var newCols = GetColumnsPix(cells, _itemColumns.Count);
                var newRow = GetRowsUnit(cells, _itemRows.Count);
                // If the header item counts changed since Begin, the indexes no longer line up, so
                // nothing is written.
                if (newCols.Length != _oldColumns.Length || newRow.Length != _oldRows.Length)
                {
                    return false;
                }

                bool changed = false;
                for (int i = 0; i < newCols.Length; i++)
                {
                    if (newCols[i] != _oldColumns[i])
                    {
                        _itemColumns[i].Unit = LabelItemSizeUnit.Millimeter;
                        // Columns convert through visualFactor.X because the snapshot is in screen
                        // pixels; rows below convert without a factor.
                        _itemColumns[i].Value = CellColumnWidthSetter.GetWidthMm(newCols[i], visualFactor.X);
                        changed = true;
                    }
                }
                for (int i = 0; i < newRow.Length; i++)
                {
                    // Compares the double heights exactly, so any difference counts as a change.
                    if (!Equals(newRow[i], _oldRows[i]))
                    {
                        _itemRows[i].Unit = LabelItemSizeUnit.Millimeter;
                        _itemRows[i].Value = CellRowHeightSetter.GetHeightMm(newRow[i]);
                        changed = true;
                    }
                }
                return changed;
            }
            finally
            {
                // Runs on every exit path, including the early returns.
                _oldColumns = null;
                _oldRows = null;
            }
        }

        private static int[] GetColumnsPix(GridCells cells, int count)
        {
            var results = new int[count];

            for (int i = 0; i < count; i++)
            {
                results[i] = cells.GetColumnWidthPixel(i);
            }

            return results;
        }

        private static double[] GetRowsUnit(GridCells cells, int count)
        {
            var results = new double[count];

            for (int i = 0; i < count; i++)
            {
                results[i] = cells.GetRowHeight(i);
            }

            return results;
        }
    }
}
