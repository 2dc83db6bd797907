/*
 * Exposes a record's conditional formatting result: format string, font weight and style,
 * foreground brush or style, and background brush.
 */
using System.Windows;
using System.Windows.Media;

namespace Main.ConditionalFormatting
{
    public interface IFormatViewRecord
    {
        string Format { get; }
        FontWeight FormatFontWeight { get; }
        FontStyle FormatFontStyle { get; }
        Brush FormatForeground { get; }
        Style FormatForegroundStyle { get; }
        Brush FormatBackground { get; }
    }
}
