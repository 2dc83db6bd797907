// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main.
// A Style is a copy of a cell's ClosedXML style: SetStyle gives the target the whole source style,
// then the parts the caller changed.
using System;
using System.Collections.Generic;
using System.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum BorderType
    {
        TopBorder,
        BottomBorder,
        LeftBorder,
        RightBorder,
    }

    /// <summary>Border line styles, named as ClosedXML's, so that any line of a loaded sheet keeps its kind.</summary>
    public enum CellBorderType
    {
        None,
        Thin,
        Medium,
        Dashed,
        Dotted,
        Thick,
        Double,
        Hair,
        MediumDashed,
        DashDot,
        MediumDashDot,
        DashDotDot,
        MediumDashDotDot,
        SlantedDashDot,
    }

    public enum TextAlignmentType
    {
        General,
        Top,
        Center,
        Bottom,
        Justify,
        Distributed,
    }

    public class Border
    {
        internal CellBorderType? LineStyleSet;
        internal Color? ColorSet;
        private readonly CellBorderType _lineStyle;
        private readonly Color _color;

        internal Border(CellBorderType lineStyle, Color color)
        {
            _lineStyle = lineStyle;
            _color = color;
        }

        public CellBorderType LineStyle
        {
            get => LineStyleSet ?? _lineStyle;
            set => LineStyleSet = value;
        }

        public Color Color
        {
            get => ColorSet ?? _color;
            set => ColorSet = value;
        }
    }

    public class BorderCollection
    {
        private readonly Dictionary<BorderType, Border> _borders = new Dictionary<BorderType, Border>();

        internal BorderCollection(IXLBorder border)
        {
            _borders[BorderType.TopBorder] = Read(border.TopBorder, border.TopBorderColor);
            _borders[BorderType.BottomBorder] = Read(border.BottomBorder, border.BottomBorderColor);
            _borders[BorderType.LeftBorder] = Read(border.LeftBorder, border.LeftBorderColor);
            _borders[BorderType.RightBorder] = Read(border.RightBorder, border.RightBorderColor);
        }

        private static Border Read(XLBorderStyleValues line, XLColor color)
        {
            var lineStyle = line == XLBorderStyleValues.SlantDashDot
                ? CellBorderType.SlantedDashDot
                : (CellBorderType)Enum.Parse(typeof(CellBorderType), line.ToString());
            return new Border(lineStyle, color.ColorType == XLColorType.Color ? color.Color : Color.Black);
        }

        public Border this[BorderType borderType] => _borders[borderType];

        internal void ApplyTo(IXLBorder border)
        {
            foreach (var pair in _borders)
            {
                if (pair.Value.LineStyleSet is CellBorderType line)
                {
                    var value = line == CellBorderType.SlantedDashDot
                        ? XLBorderStyleValues.SlantDashDot
                        : (XLBorderStyleValues)Enum.Parse(typeof(XLBorderStyleValues), line.ToString());
                    switch (pair.Key)
                    {
                        case BorderType.TopBorder: border.TopBorder = value; break;
                        case BorderType.BottomBorder: border.BottomBorder = value; break;
                        case BorderType.LeftBorder: border.LeftBorder = value; break;
                        case BorderType.RightBorder: border.RightBorder = value; break;
                    }
                }
                if (pair.Value.ColorSet is Color color)
                {
                    var value = XLColor.FromColor(color);
                    switch (pair.Key)
                    {
                        case BorderType.TopBorder: border.TopBorderColor = value; break;
                        case BorderType.BottomBorder: border.BottomBorderColor = value; break;
                        case BorderType.LeftBorder: border.LeftBorderColor = value; break;
                        case BorderType.RightBorder: border.RightBorderColor = value; break;
                    }
                }
            }
        }
    }

    public class Font
    {
        internal double? DoubleSizeSet;
        private readonly double _size;

        internal Font(IXLFont font)
        {
            _size = font.FontSize;
        }

        /// <summary>Font size in points.</summary>
        public double DoubleSize
        {
            get => DoubleSizeSet ?? _size;
            set => DoubleSizeSet = value;
        }
    }

    public class Style
    {
        // The built-in number formats of the Office Open XML standard (ECMA-376 part 1, 18.8.30).
        private static readonly Dictionary<int, string> BuiltInFormats = new Dictionary<int, string>
        {
            [0] = "General", [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00",
            [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??",
            [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM",
            [19] = "h:mm:ss AM/PM", [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm",
            [37] = "#,##0 ;(#,##0)", [38] = "#,##0 ;[Red](#,##0)", [39] = "#,##0.00;(#,##0.00)",
            [40] = "#,##0.00;[Red](#,##0.00)", [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mmss.0",
            [48] = "##0.0E+0", [49] = "@",
        };

        private readonly IXLStyle _source;
        private readonly string _custom;
        private readonly int _number;
        private readonly bool _isTextWrapped;
        private readonly TextAlignmentType _verticalAlignment;
        private string _customSet;
        private int? _numberSet;
        private bool? _isTextWrappedSet;
        private TextAlignmentType? _verticalAlignmentSet;

        internal Style(IXLStyle style)
        {
            _source = style;
            var numberFormat = style.NumberFormat;
            _custom = string.IsNullOrEmpty(numberFormat.Format) ? "" : numberFormat.Format;
            _number = _custom.Length == 0 ? Math.Max(numberFormat.NumberFormatId, 0) : 0;
            _isTextWrapped = style.Alignment.WrapText;
            _verticalAlignment = ToTextAlignment(style.Alignment.Vertical);
            Borders = new BorderCollection(style.Border);
            Font = new Font(style.Font);
        }

        public BorderCollection Borders { get; }

        public Font Font { get; }

        /// <summary>Custom number format; empty when the cell has a built-in one.</summary>
        public string Custom
        {
            get => _customSet ?? _custom;
            set => _customSet = value ?? "";
        }

        /// <summary>Built-in number format id; 0 (General) when the cell has a custom one.</summary>
        public int Number
        {
            get => _numberSet ?? _number;
            set => _numberSet = value;
        }

        /// <summary>The number format code, custom or built-in.</summary>
        public string InvariantCustom
        {
            get
            {
                if (!string.IsNullOrEmpty(Custom)) return Custom;
                return BuiltInFormats.TryGetValue(Number, out var format) ? format : "General";
            }
        }

        public bool IsTextWrapped
        {
            get => _isTextWrappedSet ?? _isTextWrapped;
            set => _isTextWrappedSet = value;
        }

        public TextAlignmentType VerticalAlignment
        {
            get => _verticalAlignmentSet ?? _verticalAlignment;
            set => _verticalAlignmentSet = value;
        }

        private static TextAlignmentType ToTextAlignment(XLAlignmentVerticalValues value)
        {
            switch (value)
            {
                case XLAlignmentVerticalValues.Top: return TextAlignmentType.Top;
                case XLAlignmentVerticalValues.Center: return TextAlignmentType.Center;
                case XLAlignmentVerticalValues.Justify: return TextAlignmentType.Justify;
                case XLAlignmentVerticalValues.Distributed: return TextAlignmentType.Distributed;
                default: return TextAlignmentType.Bottom;
            }
        }

        private static XLAlignmentVerticalValues ToVertical(TextAlignmentType value)
        {
            switch (value)
            {
                case TextAlignmentType.Top: return XLAlignmentVerticalValues.Top;
                case TextAlignmentType.Center: return XLAlignmentVerticalValues.Center;
                case TextAlignmentType.Justify: return XLAlignmentVerticalValues.Justify;
                case TextAlignmentType.Distributed: return XLAlignmentVerticalValues.Distributed;
                default: return XLAlignmentVerticalValues.Bottom;
            }
        }

        internal void ApplyTo(IXLCell cell)
        {
            cell.Style = _source;
            var style = cell.Style;
            if (!string.IsNullOrEmpty(_customSet)) style.NumberFormat.Format = _customSet;
            else if (_numberSet is int number) style.NumberFormat.NumberFormatId = number;
            if (_isTextWrappedSet is bool wrap) style.Alignment.WrapText = wrap;
            if (_verticalAlignmentSet is TextAlignmentType vertical) style.Alignment.Vertical = ToVertical(vertical);
            if (Font.DoubleSizeSet is double size) style.Font.FontSize = size;
            Borders.ApplyTo(style.Border);
        }
    }
}
