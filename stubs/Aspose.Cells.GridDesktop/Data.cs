// Stand-in for Aspose.Cells.GridDesktop (a paid package that is not used), written from its callers in
// Main: grid cells over Aspose.Cells stand-in cells (values, fonts, styles, sizes).
using System.Drawing;
using ClosedXML.Excel;
using AC = Aspose.Cells;

namespace Aspose.Cells.GridDesktop.Data
{
    public class GridCells
    {
        private readonly Worksheet _worksheet;
        private readonly AC.Cells _cells;

        internal GridCells(Worksheet worksheet, AC.Cells cells)
        {
            _worksheet = worksheet;
            _cells = cells;
        }

        public GridCell this[int row, int column] => new GridCell(_worksheet, _cells[row, column]);

        public int GetColumnWidthPixel(int column) => _cells.GetColumnWidthPixel(column);

        public void SetColumnWidthPixel(int column, int pixels) => _cells.SetColumnWidthPixel(column, pixels);

        /// <summary>Row height in points.</summary>
        public double GetRowHeight(int row) => _cells.GetRowHeight(row);

        public void SetRowHeight(int row, double height) => _cells.SetRowHeight(row, height);
    }

    public class GridCell
    {
        private readonly Worksheet _worksheet;
        private readonly AC.Cell _cell;

        internal GridCell(Worksheet worksheet, AC.Cell cell)
        {
            _worksheet = worksheet;
            _cell = cell;
        }

        private IXLCell XLCell => _cell.XLCell;

        public int Row => _cell.Row;

        public int Column => _cell.Column;

        /// <summary>The cell's name, as "B3".</summary>
        public string Name => XLCell.Address.ToString();

        public object Value => _cell.Value;

        public bool Protected
        {
            get => _worksheet.AllCellsReadonly || _worksheet.ProtectedCells.Contains((Row, Column));
            set
            {
                if (value) _worksheet.ProtectedCells.Add((Row, Column));
                else _worksheet.ProtectedCells.Remove((Row, Column));
            }
        }

        public void PutValue(object value) => _cell.PutValue(value);

        public System.Drawing.Font GetFont()
        {
            var font = XLCell.Style.Font;
            var style = (font.Bold ? FontStyle.Bold : FontStyle.Regular)
                | (font.Italic ? FontStyle.Italic : FontStyle.Regular)
                | (font.Underline != XLFontUnderlineValues.None ? FontStyle.Underline : FontStyle.Regular)
                | (font.Strikethrough ? FontStyle.Strikeout : FontStyle.Regular);
            return new System.Drawing.Font(font.FontName, (float)font.FontSize, style);
        }

        public void SetFont(System.Drawing.Font font)
        {
            var target = XLCell.Style.Font;
            target.FontName = font.FontFamily.Name;
            target.FontSize = font.Size;
            target.Bold = font.Bold;
            target.Italic = font.Italic;
            target.Underline = font.Underline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
            target.Strikethrough = font.Strikeout;
        }

        public Color GetFontColor()
        {
            var color = XLCell.Style.Font.FontColor;
            return color.ColorType == XLColorType.Color ? color.Color : Color.Black;
        }

        public void SetFontColor(Color color)
        {
            XLCell.Style.Font.FontColor = XLColor.FromColor(color);
        }

        public Style Style => GetStyle();

        public Style GetStyle() => new Style(XLCell.Style);

        public void SetStyle(Style style) => style.ApplyTo(XLCell.Style);
    }
}
