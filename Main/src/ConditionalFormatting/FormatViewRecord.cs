/*
 * A list-row view model wraps one conditional formatting item. IsEnabled and Status are copied
 * from the item. Every format display property is passed through to a FormatViewModel that SetItem
 * rebuilds each time. The constructor runs SetItem, so the format getters always have a model to
 * read. SetEnabled writes the flag through to the item as well as the row.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UiSupporting.ConditionalFormatting;
using UiSupporting.Mvvm;

namespace Main.ConditionalFormatting
{
    public class FormatViewRecord : AbstractViewModel, IFormatViewRecord
    {
        private ConditionalFormattingCommonItem _item;
        private FormatViewModel _formatViewModel;

        [DisplayName("有効")]
        public bool IsEnabled { get; private set; }

        [DisplayName("状態")]
        public string Status { get; private set; }

        [DisplayName("書式")]
        public string Format => _formatViewModel.Format;
        public FontWeight FormatFontWeight => _formatViewModel.FormatFontWeight;
        public FontStyle FormatFontStyle => _formatViewModel.FormatFontStyle;
        public Brush FormatForeground => _formatViewModel.FormatForeground;
        public Style FormatForegroundStyle => _formatViewModel.FormatForegroundStyle;
        public Brush FormatBackground => _formatViewModel.FormatBackground;

        public FormatViewRecord(ConditionalFormattingCommonItem item) => SetItem(item);

        internal ConditionalFormattingCommonItem GetItem() => _item;

        internal void SetEnabled(bool isEnabled)
        {
            // The item and the row property are assigned together so they stay in agreement, and
            // only IsEnabled needs a notification.
            _item.IsEnabled = IsEnabled = isEnabled;
            OnPropertyChanged(nameof(IsEnabled));
        }

        internal void SetItem(ConditionalFormattingCommonItem item)
        {
            _item = item;
            IsEnabled = item.IsEnabled;
            Status = item.GetConditionTypeText();
            // A fresh display model is built from the item's current format, so earlier edits to
            // the format show up here.
            _formatViewModel = new FormatViewModel(item.Format);
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(Format));
            OnPropertyChanged(nameof(FormatFontWeight));
            OnPropertyChanged(nameof(FormatFontStyle));
            OnPropertyChanged(nameof(FormatForeground));
            OnPropertyChanged(nameof(FormatForegroundStyle));
            OnPropertyChanged(nameof(FormatBackground));
        }

        /// <summary>
        /// Builds a style that sets Control.ForegroundProperty to a solid brush of the colour, or
        /// returns null when no colour is given. FormatViewModel uses it.
        /// </summary>
        internal static Style GetForegroundStyle(Color? foreground) =>
            foreground == null
            ? null
            : new Style
            {
                Setters = { new Setter(Control.ForegroundProperty, new SolidColorBrush(foreground.Value)) }
            };
    }
}
