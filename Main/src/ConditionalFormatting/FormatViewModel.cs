/*
 * Turns a possibly null CellFormat into preview values for a format cell. Each value has its own
 * fallback when the format or its font is null: normal weight and style, the default foreground
 * brush, and a null background.
 */
using System.Windows;
using System.Windows.Media;
using UiSupporting.ConditionalFormatting;

namespace Main.ConditionalFormatting
{
    public class FormatViewModel : IFormatViewRecord
    {
        public string Format { get; }
        public FontWeight FormatFontWeight { get; }
        public FontStyle FormatFontStyle { get; }
        public Brush FormatForeground { get; }
        public Style FormatForegroundStyle { get; }
        public Brush FormatBackground { get; }

        public FormatViewModel(CellFormat format)
        {
            Format = CellFormat.GetDisplayText(format);
            FormatFontWeight = format?.Font?.IsBold == true ? FontWeights.Bold : FontWeights.Normal;
            FormatFontStyle = format?.Font?.IsItalic == true ? FontStyles.Italic : FontStyles.Normal;
            FormatForeground = format?.GetForegroundBrush() ?? CellFormat.DefaultForegroundBrush;
            // The style exists only when a foreground colour is set; otherwise it is null.
            FormatForegroundStyle = FormatViewRecord.GetForegroundStyle(format?.Foreground);
            FormatBackground = format?.GetBackgroundBrush();
        }
    }
}
