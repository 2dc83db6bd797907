/*
 * Maps three checkboxes to and from a flags value of input timings. The setter checks each box
 * whose flag is fully set in the value. The getter ORs together the flags of the checked boxes. OK
 * closes the window with a positive dialog result.
 */
using DataStructure;
using System.Windows;
using System.Windows.Controls;

namespace Main.FieldDefinition.AutoInput {
    /// <summary>
    /// CalculationAutoInputTimingSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CalculationAutoInputTimingSettingWindow : Window {

        public CalculationAutoInputTiming InputTiming {
            get {
                // For example, with InitialValue and ExistingRecordEditing checked, the result is
                // those two flags combined; with nothing checked it is None.
                return Flag(InitialValueCheckBox, CalculationAutoInputTiming.InitialValue) |
                    Flag(NewRecordEditingCheckBox, CalculationAutoInputTiming.NewRecordEditing) |
                    Flag(ExistingRecordEditingCheckBox, CalculationAutoInputTiming.ExistingRecordEditing);
            }
            set {
                InitialValueCheckBox.IsChecked = IsOn(value, CalculationAutoInputTiming.InitialValue);
                NewRecordEditingCheckBox.IsChecked = IsOn(value, CalculationAutoInputTiming.NewRecordEditing);
                ExistingRecordEditingCheckBox.IsChecked = IsOn(value, CalculationAutoInputTiming.ExistingRecordEditing);
            }
        }

        private static CalculationAutoInputTiming Flag(CheckBox checkBox, CalculationAutoInputTiming timing) 
            => (checkBox.IsChecked ?? false) ? timing : CalculationAutoInputTiming.None;

        /// <summary>
        /// True only when every bit of flag is present in value.
        /// </summary>
        private static bool IsOn(CalculationAutoInputTiming value, CalculationAutoInputTiming flag) => (value & flag) == flag;

        public CalculationAutoInputTimingSettingWindow() {
            InitializeComponent();

            OkButton.Click += (a, b) => {
                DialogResult = true;
                Close();
            };
        }
    }
}
