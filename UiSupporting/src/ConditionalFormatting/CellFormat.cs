/*
 * Describes how a cell is drawn: an optional bold and italic setting plus optional foreground and
 * background colors. Create and GetContent convert to and from CellFormatContent, with the font
 * held as a two-element bool array. The brush and text helpers read the same three properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace UiSupporting.ConditionalFormatting
{
    public class CellFormat
    {
        public FontFormat Font { get; set; }
        public Color? Foreground { get; set; }
        public Color? Background { get; set; }

        public bool HasFormat => Font != null || Foreground != null || Background != null;

        internal static CellFormat Create(CellFormatContent content)
        {
            if(content == null) return null;

            FontFormat font = null;
            // The array holds bold at index 0 and italic at index 1. A null or shorter array
            // leaves the font unset, and extra entries are ignored.
            if(content.Font?.Length >= 2)
            {
                font = new FontFormat()
                {
                    IsBold = content.Font[0],
                    IsItalic = content.Font[1],
                };
            }

            return new CellFormat()
            {
                Font = font,
                Foreground = content.Foreground?.GetColor(),
                Background = content.Background?.GetColor(),
            };
        }

        internal CellFormatContent GetContent()
        {
            return new CellFormatContent()
            {
                Font = this.Font == null ? null : new bool[] { this.Font.IsBold, this.Font.IsItalic },
                Foreground = this.Foreground?.GetColorCode(),
                Background = this.Background?.GetColorCode(),
            };
        }

        public static readonly Color DefaultForeground = Colors.Black;
        public static readonly Color DefaultBackground = Colors.White;
        public static readonly Brush DefaultForegroundBrush = Brushes.Black;
        public static readonly Brush DefaultBackgroundBrush = Brushes.White;

        public Brush GetForegroundBrush()
        {
            // A new brush is made on each call, and an unset color gives null rather than the
            // default brush.
            return this.Foreground == null ? null : new SolidColorBrush(this.Foreground.Value);
        }
        
        public Brush GetBackgroundBrush()
        {
            return this.Background == null ? null : new SolidColorBrush(this.Background.Value);
        }

        public static string GetDisplayText(CellFormat format)
        {
            if (format != null)
            {
                var list = new List<string>();
                if (format.Font != null) list.Add("文字種別");
                if (format.Foreground != null) list.Add("文字色");
                if (format.Background != null) list.Add("背景色");
                // Labels are joined in a fixed order, so a format with a font and a background
                // reads "文字種別, 背景色". A null format, or one with nothing set, gives "(指定なし)".
                if(list.Count > 0) return string.Join(", ", list);
            }
            return "(指定なし)";
        }
    }

    public class FontFormat
    {
        public bool IsBold { get; set; }
        public bool IsItalic { get; set;}
    }
}
