/*
 * Runs the dialog for editing a custom number format. The CustomNumberFormat setter copies an
 * existing format into the controls, and the getter builds a new format from the controls' current
 * state on every read. A caller typically sets the property, shows the dialog, and reads the
 * property back when the result is true.
 */
using System;
using System.Linq;
using System.Windows;
using DataStructure;
using DataStructure.Util;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.FieldDefinition.Number
{
    /// <summary>
    /// CustomNumberFormatSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CustomNumberFormatSettingWindow : Window
    {
        /// <summary>
        /// Built once per process from the currency symbol characters, converted to strings for the
        /// prefix drop-down.
        /// </summary>
        private static readonly string[] PrefixSymbols = DataUtility.CurrencySymbols.Select(c => c.ToString()).ToArray();

        public CustomNumberFormat CustomNumberFormat
        {
            get { return GetCustomNumberFormat(); }
            set { SetCustomNumberFormat(value); }
        }

        public CustomNumberFormatSettingWindow()
        {
            InitializeComponent();

            // Makes the decimal-places input hold whole numbers.
            FloatingPointNumberInput.ValueType = typeof(int);

            PrefixSymbolComboEditor.SelectedValuePath = "Value";
            PrefixSymbolComboEditor.DisplayMemberPath = "DisplayText";

            PrefixSymbolComboEditor.ItemsSource =
                PrefixSymbols.Select(symbol => new ComboEditorTextItem(symbol));

            OkButton.Click += OkButtonClick;
        }

        private void SetCustomNumberFormat(CustomNumberFormat format)
        {
            // A null format leaves the controls at their current values.
            if (format == null) return;

            FloatingPointNumberInput.Value = format.FloatingPointNumber;
            // A new item is assigned instead of one taken from ItemsSource. Showing it as selected
            // therefore depends on how ComboEditorTextItem compares.
            PrefixSymbolComboEditor.SelectedItem = new ComboEditorTextItem(format.PrefixSymbol);
            CommaDelimiterCheckBox.IsChecked = format.CommaDelimiter;
            ExponentNotationCheckBox.IsChecked = format.ExponentNotation;
            PercentageDisplayCheckBox.IsChecked = format.PercentageDisplay;
        }

        private CustomNumberFormat GetCustomNumberFormat()
        {
            // The value is formatted to text and then parsed as an int.
            var number = StringUtility.GetInt($"{FloatingPointNumberInput.Value}", false);

            return new CustomNumberFormat(
                Math.Max(0, number),
                ControlUtility.GetText(PrefixSymbolComboEditor),
                CommaDelimiterCheckBox.IsChecked.GetValueOrDefault(),
                ExponentNotationCheckBox.IsChecked.GetValueOrDefault(),
                PercentageDisplayCheckBox.IsChecked.GetValueOrDefault()
            );
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }
    }
}
