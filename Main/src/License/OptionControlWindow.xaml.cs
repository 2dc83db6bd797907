/*
 * Asks the user to confirm releasing an option and records the answer in ReleaseRequest, which the
 * caller reads after the window closes.
 */
using System.Windows;
using UiSupporting;

namespace Main.License
{
    public partial class OptionControlWindow : Window
    {
        /// <summary>
        /// Stays false unless the user pressed OK, including when the window is closed another way.
        /// </summary>
        public bool ReleaseRequest
        {
            get;
            private set;
        }

        public OptionControlWindow(UiGlobal uiGlobal, string optionLabel)
        {
            InitializeComponent();

            OptionTextBlock.Text = optionLabel;

            ReleaseButton.Click += (a, b) =>
            {
                var message = $"「{optionLabel}」オプションを解放します。\n解放したオプションは別のパソコンに付与できます。\nよろしいですか？";
                // Cancel or any other answer leaves the window open.
                if (uiGlobal.ShowMessage(message, "オプション解放", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
                ReleaseRequest = true;
                Close();
            };
        }
    }
}
