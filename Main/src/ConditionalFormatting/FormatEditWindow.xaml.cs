/*
 * A dialog edits one conditional formatting item held by a view record. The constructor fills the
 * title, the enable box and the format controls from the item, then starts the control set's
 * events. OK reads the format back and refuses to close while no format is chosen. Otherwise it
 * writes the enabled state and format onto the item, passes the item back to the record and closes
 * as accepted.
 */
using System.Windows;
using System.Windows.Controls;
using UiSupporting.ConditionalFormatting;

namespace Main.ConditionalFormatting
{
    /// <summary>
    /// FormatEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FormatEditWindow : Window
    {
        private readonly UiSupporting.UiGlobal _uiGlobal;
        private readonly FormatViewRecord _viewRecord;
        private readonly FormatControlSet _formatControlSet;

        public FormatEditWindow(UiSupporting.UiGlobal uiGlobal, FormatViewRecord viewRecord)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _viewRecord = viewRecord;
            _formatControlSet =
                new FormatControlSet(
                    FormatTexBlock,
                    FormatFontCheckBox,
                    FormatFontBoldCheckBox, FormatFontItalicCheckBox,
                    FormatForegroundCheckBox, FormatForegroundColorPicker,
                    FormatBackgroundCheckBox, FormatBackgroundColorPicker);

            DataToControls(viewRecord);
            _formatControlSet.StartEvents();

            OkButton.Click += OkButtonClick;
        }

        private void DataToControls(FormatViewRecord viewRecord)
        {
            var item = viewRecord.GetItem();
            var conditionTypeText = item.GetConditionTypeText();
            // The condition type text goes in front of the title defined in XAML.
            Title = $"{conditionTypeText} - {Title}";

            EnableCheckBox.IsChecked = item.IsEnabled;

            _formatControlSet.SetFormat(item.Format);
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            var format = _formatControlSet.GetFormat();
            // A null format, or one with nothing set, keeps the dialog open with a message and
            // leaves the item unchanged.
            if (format?.HasFormat != true)
            {
                _uiGlobal.ShowMessage("書式を指定して下さい。");
                return;
            }

            // GetItem returns the record's own item, so these assignments change it in place.
            // SetItem then rebuilds the record's display values and raises change notifications.
            var item = _viewRecord.GetItem();
            item.IsEnabled = EnableCheckBox.IsChecked == true;
            item.Format = format;
            _viewRecord.SetItem(item);

            DialogResult = true;
            Close();
        }
    }
}
