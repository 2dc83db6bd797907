// Stand-in for Aspose.Cells.GridDesktop (a paid package that is not used), written from its callers in
// Main: a grid cell style (fill, alignment, wrapping, borders) read from and written to the cell's
// ClosedXML style.
using System;
using System.Collections.Generic;
using System.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells.GridDesktop
{
    public enum BorderType
    {
        TopBorder,
        BottomBorder,
        LeftBorder,
        RightBorder,
    }

    /// <summary>Border line styles, named as ClosedXML's, so that any line of a loaded sheet keeps its kind.</summary>
    public enum BorderLineType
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
        SlantDashDot,
    }

    /// <summary>Fill patterns; the gray ones stand for ClosedXML's LightGray (25 %), MediumGray (50 %), DarkGray (75 %), Gray125 and Gray0625.</summary>
    public enum GridBackgroundType
    {
        None,
        Solid,
        Gray25,
        Gray50,
        Gray75,
        Gray12,
        Gray6,
        DarkHorizontal,
        DarkVertical,
        DarkDown,
        DarkUp,
        DarkGrid,
        DarkTrellis,
        LightHorizontal,
        LightVertical,
        LightDown,
        LightUp,
        LightGrid,
        LightTrellis,
    }

    public enum HorizontalAlignmentType
    {
        General,
        Left,
        Center,
        Right,
        Fill,
        Justify,
        CenterAcrossSelection,
        Distributed,
    }

    public enum VerticalAlignmentType
    {
        Top,
        Center,
        Bottom,
        Justify,
        Distributed,
    }

    public class Style
    {
        private static readonly Dictionary<GridBackgroundType, XLFillPatternValues> Grays = new Dictionary<GridBackgroundType, XLFillPatternValues>
        {
            [GridBackgroundType.Gray25] = XLFillPatternValues.LightGray,
            [GridBackgroundType.Gray50] = XLFillPatternValues.MediumGray,
            [GridBackgroundType.Gray75] = XLFillPatternValues.DarkGray,
            [GridBackgroundType.Gray12] = XLFillPatternValues.Gray125,
            [GridBackgroundType.Gray6] = XLFillPatternValues.Gray0625,
        };

        private readonly Dictionary<BorderType, (BorderLineType Line, Color Color)> _borders = new Dictionary<BorderType, (BorderLineType, Color)>
        {
            [BorderType.TopBorder] = (BorderLineType.None, Color.Black),
            [BorderType.BottomBorder] = (BorderLineType.None, Color.Black),
            [BorderType.LeftBorder] = (BorderLineType.None, Color.Black),
            [BorderType.RightBorder] = (BorderLineType.None, Color.Black),
        };

        /// <summary>A default style: no fill, no borders, bottom aligned.</summary>
        public Style(GridDesktop desktop)
        {
        }

        internal Style(IXLStyle style)
        {
            var fill = style.Fill;
            Pattern = FromPattern(fill.PatternType);
            var color = Pattern == GridBackgroundType.Solid ? fill.BackgroundColor : fill.PatternColor;
            ForegroundColor = color.ColorType == XLColorType.Color ? color.Color : Color.Empty;
            HAlignment = style.Alignment.Horizontal == XLAlignmentHorizontalValues.CenterContinuous
                ? HorizontalAlignmentType.CenterAcrossSelection
                : (HorizontalAlignmentType)Enum.Parse(typeof(HorizontalAlignmentType), style.Alignment.Horizontal.ToString());
            VAlignment = (VerticalAlignmentType)Enum.Parse(typeof(VerticalAlignmentType), style.Alignment.Vertical.ToString());
            Shrink = style.Alignment.ShrinkToFit;
            TextWrapped = style.Alignment.WrapText;
            var border = style.Border;
            _borders[BorderType.TopBorder] = (FromLine(border.TopBorder), FromColor(border.TopBorderColor));
            _borders[BorderType.BottomBorder] = (FromLine(border.BottomBorder), FromColor(border.BottomBorderColor));
            _borders[BorderType.LeftBorder] = (FromLine(border.LeftBorder), FromColor(border.LeftBorderColor));
            _borders[BorderType.RightBorder] = (FromLine(border.RightBorder), FromColor(border.RightBorderColor));
        }

        public GridBackgroundType Pattern { get; set; }

        public Color ForegroundColor { get; set; } = Color.Empty;

        public HorizontalAlignmentType HAlignment { get; set; }

        public VerticalAlignmentType VAlignment { get; set; } = VerticalAlignmentType.Bottom;

        public bool Shrink { get; set; }

        public bool TextWrapped { get; set; }

        public void SetBorderLine(BorderType borderType, BorderLineType lineType)
        {
            _borders[borderType] = (lineType, _borders[borderType].Color);
        }

        public void SetBorderColor(BorderType borderType, Color color)
        {
            _borders[borderType] = (_borders[borderType].Line, color);
        }

        public Style Clone()
        {
            var clone = (Style)MemberwiseClone();
            clone._borders.Clear();
            foreach (var pair in _borders) clone._borders[pair.Key] = pair.Value;
            return clone;
        }

        private static GridBackgroundType FromPattern(XLFillPatternValues pattern)
        {
            foreach (var pair in Grays)
            {
                if (pair.Value == pattern) return pair.Key;
            }
            return (GridBackgroundType)Enum.Parse(typeof(GridBackgroundType), pattern.ToString());
        }

        private static BorderLineType FromLine(XLBorderStyleValues line) =>
            (BorderLineType)Enum.Parse(typeof(BorderLineType), line.ToString());

        private static Color FromColor(XLColor color) => color.ColorType == XLColorType.Color ? color.Color : Color.Black;

        internal void ApplyTo(IXLStyle style)
        {
            var pattern = Grays.TryGetValue(Pattern, out var gray)
                ? gray
                : (XLFillPatternValues)Enum.Parse(typeof(XLFillPatternValues), Pattern.ToString());
            style.Fill.PatternType = pattern;
            if (pattern != XLFillPatternValues.None && !ForegroundColor.IsEmpty)
            {
                if (pattern == XLFillPatternValues.Solid) style.Fill.BackgroundColor = XLColor.FromColor(ForegroundColor);
                else style.Fill.PatternColor = XLColor.FromColor(ForegroundColor);
            }
            style.Alignment.Horizontal = HAlignment == HorizontalAlignmentType.CenterAcrossSelection
                ? XLAlignmentHorizontalValues.CenterContinuous
                : (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), HAlignment.ToString());
            style.Alignment.Vertical = (XLAlignmentVerticalValues)Enum.Parse(typeof(XLAlignmentVerticalValues), VAlignment.ToString());
            style.Alignment.ShrinkToFit = Shrink;
            style.Alignment.WrapText = TextWrapped;
            var border = style.Border;
            border.TopBorder = ToLine(_borders[BorderType.TopBorder].Line);
            border.TopBorderColor = XLColor.FromColor(_borders[BorderType.TopBorder].Color);
            border.BottomBorder = ToLine(_borders[BorderType.BottomBorder].Line);
            border.BottomBorderColor = XLColor.FromColor(_borders[BorderType.BottomBorder].Color);
            border.LeftBorder = ToLine(_borders[BorderType.LeftBorder].Line);
            border.LeftBorderColor = XLColor.FromColor(_borders[BorderType.LeftBorder].Color);
            border.RightBorder = ToLine(_borders[BorderType.RightBorder].Line);
            border.RightBorderColor = XLColor.FromColor(_borders[BorderType.RightBorder].Color);
        }

        private static XLBorderStyleValues ToLine(BorderLineType line) =>
            (XLBorderStyleValues)Enum.Parse(typeof(XLBorderStyleValues), line.ToString());
    }
}
