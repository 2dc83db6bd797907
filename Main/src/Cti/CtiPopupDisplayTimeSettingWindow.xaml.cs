/*
 * Dialog for editing a popup display time in seconds; the input holds integers, DisplaySec reads 0
 * when empty, and OK closes with a true result.
 */
using System.Windows;

namespace Main.Cti
{
    public partial class CtiPopupDisplayTimeSettingWindow : Window
    {
        public int DisplaySec
        {
            get => (SecInput.Value as int?) ?? 0;
            set => SecInput.Value = value;
        }

        public CtiPopupDisplayTimeSettingWindow()
        {
            InitializeComponent();

            SecInput.ValueType = typeof(int);
            OkButton.Click += (a, b) => { DialogResult = true; Close(); };
        }
    }
}
