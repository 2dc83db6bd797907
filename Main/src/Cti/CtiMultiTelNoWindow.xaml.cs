/*
 * Dialog that exposes one check box as UseMultiTelNo, with a help link that opens a web page and
 * an OK button that closes it with a true dialog result.
 */
using System.Windows;
using UiSupporting;

namespace Main.Cti
{
    public partial class CtiMultiTelNoWindow : Window
    {
        public bool UseMultiTelNo
        {
            get => MultiTelNoCheckBox.IsChecked ?? false;
            set => MultiTelNoCheckBox.IsChecked = value;
        }

        public CtiMultiTelNoWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();

            HelpHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.vendor.example/_cti_multi_line/");

            OkButton.Click += (a, b) => { DialogResult = true; Close(); };
        }
    }
}
