/*
 * Buffers style, label and font-color changes for one mapping element on one GridDesktop sheet,
 * then applies or reverts them as a batch. BeginDraw empties both buffers and returns a disposer.
 * Calls to PutString, SetBackground and the border setters made before that disposer runs only
 * record old and new state; disposal writes every recorded new style and label to the cells.
 * Restore writes the recorded old state back, so it must run before the next BeginDraw, which
 * discards those records. Each touched cell's style is fetched once and cached, so repeated edits
 * to one cell accumulate on the same working style.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
// ReSharper disable StringLiteralTypo
// ReSharper disable once RedundantUsingDirective
using System.Drawing;
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;
using UtilitiesLib;
// ReSharper disable PossiblyMistakenUseOfParamsMethod

namespace Main.Output.Mapping
{
    public class DrawingElement
    {
        /// <summary>
        /// The element this drawing stands for; GridDesktopManipulator reads it for hit tests and
        /// to choose how the element is drawn.
        /// </summary>
        public IMappingElement MappingElement { get; }
        /// <summary>
        /// Font color is captured separately by each PutString call, while the other colors and the
        /// pattern are read when a style is modified, so changing them mid-draw affects only later
        /// calls.
        /// </summary>
        public Color FontColor { get; set; }
        public Color BackColor { get; set; }
        public GridBackgroundType BackgroundType { get; set; } = GridBackgroundType.Solid;
        public Color BorderColor { get; set; }
        private readonly int _sheetIndex;
        private readonly GridCells _cells;
        /// <summary>
        /// Label writes in call order; several entries for one cell are all kept, and when they are
        /// applied the last one wins.
        /// </summary>
        private readonly List<StringData> _stringList = new List<StringData>();
        /// <summary>
        /// Styles keyed by GetCellStyleKey, each holding the style as first found and the working
        /// style being edited.
        /// </summary>
        private readonly Dictionary<long, CellStyleData> _cellStyleDic = new Dictionary<long, CellStyleData>();
        private bool _drawing;

        private class StringData
        {
            public int Row { get; set; }
            public int Column { get; set; }
            public object OldValue { get; set; }
            public Color OldFontColor { get; set; }
            public string NewValue { get; set; }
            public Color NewFontColor { get; set; }
        }

        private class CellStyleData
        {
            public GridCell Cell { get; set; }
            public Style OldStyle { get; set; }
            public Style NewStyle { get; set; }
        }

        public DrawingElement(Worksheet sheet, IMappingElement mappingElement)
        {
            MappingElement = mappingElement;
            _sheetIndex = sheet.Index;
            _cells = sheet.Cells;
        }

        /// <summary>
        /// Puts the column in the upper 32 bits and the row in the lower bits, e.g. column 3, row 5
        /// gives 3 × 2^32 + 5; the only caller passes non-negative indices, so the row never
        /// sign-extends into the column bits.
        /// </summary>
        private static long GetCellStyleKey(int column, int row)
        {
            return (long)column << 32 | row;
        }

        /// <summary>
        /// 指定したセルのスタイルを取得する。
        /// </summary>
        /// <returns>
        /// indexがシートに存在しない場合、例えば GetStyle(-1,0) などの場合は null。
        /// </returns>
        private Style GetStyle(int column, int row)
        {
            if (column < 0 || row < 0)
            {
                return null;
            }

            // On the first request for a cell, its style is read twice: once kept as the old style
            // for Restore and once as the working style handed to callers; later requests return
            // that same working style.
            var key = GetCellStyleKey(column, row);
            if (_cellStyleDic.TryGetValue(key, out var data))
            {
                return data.NewStyle;
            }

            var cell = _cells[row, column];
            data = new CellStyleData { Cell = cell, OldStyle = cell.GetStyle(), NewStyle = cell.GetStyle() };
            _cellStyleDic[key] = data;

            return data.NewStyle;
        }

        /// <summary>
        /// Reverts styles first, then labels, writing each cell's recorded old value and font
        /// color; it sees only the records of the latest BeginDraw.
        /// </summary>
        public void Restore()
        {
            foreach (var data in _cellStyleDic.Values)
            {
                data.Cell.SetStyle(data.OldStyle);
            }
            foreach (var data in _stringList)
            {
                var cell = _cells[data.Row, data.Column];
                cell.PutValue(data.OldValue);
                cell.SetFontColor(data.OldFontColor);
            }
        }

        /// <summary>
        /// Only records the change; the cell is written when the BeginDraw disposer runs. Negative
        /// indices are ignored, and the old value and font color are read now, before any pending
        /// write.
        /// </summary>
        public void PutString(int column, int row, string str)
        {
            if (column < 0 || row < 0)
            {
                return;
            }

            var cell = _cells[row, column];
            _stringList.Add(
                new StringData
                {
                    Row = row, Column = column,
                    OldValue = cell.Value, OldFontColor = cell.GetFontColor(),
                    NewValue = str, NewFontColor = FontColor
                });
        }

        /// <summary>
        /// 現在ある要素を書き換え開始する。
        /// </summary>
        public IDisposable BeginDraw()
        {
            _drawing = true;
            // Clearing drops the previous draw's old state, so a caller must Restore before
            // starting a new draw, as GridDesktopManipulator.Begin does.
            _stringList.Clear();
            _cellStyleDic.Clear();

            // Styles are applied before labels; since a using block disposes even when it throws,
            // whatever was recorded before the exception is still written.
            return new Disposer(() =>
            {
                foreach (var data in _cellStyleDic.Values)
                {
                    data.Cell.SetStyle(data.NewStyle);
                }
                foreach (var data in _stringList)
                {
                    var cell = _cells[data.Row, data.Column];
                    cell.PutValue(data.NewValue);
                    cell.SetFontColor(data.NewFontColor);
                }
                _drawing = false;
            });
        }

        [Conditional("DEBUG")]
        private void VerifyBeginDraw()
        {
        }

        /// <summary>
        /// Changes the cell's working style to the current BackgroundType pattern and BackColor;
        /// negative indices give no style and are skipped.
        /// </summary>
        public void SetBackground(int column, int row)
        {
            var style = GetStyle(column, row);
            if (style == null)
            {
                return;
            }
            style.Pattern = BackgroundType;
            style.ForegroundColor = BackColor;
        }

        /// <summary>
        /// A horizontal line is made of top borders on width consecutive cells, so a line under a
        /// block is drawn as the top border of the row below it.
        /// </summary>
        public void SetHorizontalBorder(int column, int row, int width, BorderLineType lineType)
        {
            for (var i = 0; i < width; i++)
            {
                SetTopBorder(column + i, row, lineType);
            }
        }

        public void SetVerticalBorder(int column, int row, int height, BorderLineType lineType)
        {
            for (var i = 0; i < height; i++)
            {
                SetLeftBorder(column, row + i, lineType);
            }
        }

        public void SetLeftBorder(int column, int row, BorderLineType lineType)
        {
            // Caching the left neighbour's style records that cell's original, so both the apply
            // step and Restore also cover it.
            GetStyle(column - 1, row);

            SetBorder(column, row, BorderType.LeftBorder, lineType);
        }

        public void SetTopBorder(int column, int row, BorderLineType lineType)
        {
            GetStyle(column, row - 1);

            SetBorder(column, row, BorderType.TopBorder, lineType);
        }

        private void SetBorder(int column, int row, BorderType borderType, BorderLineType lineType)
        {
            var style = GetStyle(column, row);
            if (style == null)
            {
                return;
            }
            style.SetBorderLine(borderType, lineType);
            style.SetBorderColor(borderType, BorderColor);
        }
    }
}
