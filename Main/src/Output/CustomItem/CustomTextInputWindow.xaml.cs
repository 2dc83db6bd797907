/*
 * Modal text-entry dialog: OK stores non-empty text in CustomText and closes; empty input shows a
 * message and keeps the dialog open, so CustomText stays null when the window closes any other
 * way.
 */
using System.Windows;
using UiSupporting;

namespace Main.Output.CustomItem
{
    public partial class CustomTextInputWindow
    {
        public string CustomText { get; private set; }

        private readonly UiGlobal _uiGlobal;

        public CustomTextInputWindow(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;

            InitializeComponent();
            // Focus is set on Loaded so typing can begin at once.
            CustomTextBox.Loaded += (a, b) => CustomTextBox.Focus();
            OkButton.Click += OkButtonClick;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            var text = CustomTextBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                _uiGlobal.ShowMessage("テキストを入力して下さい。", Title, MessageBoxButton.OK);
                return;
            }

            CustomText = text;
            Close();
        }
    }
}
