/*
 * Shows a modal dialog that displays an email address and collects a numeric verification code for
 * it. When OK is pressed, the caller's RunAsync delegate runs while the panel is locked. On
 * success the dialog sets DialogResult to true and closes. On failure it stays open, and the fifth
 * failure closes it without setting DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.DbShare
{
    public partial class InputVerificationCodeWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly UiLocker _uiLocker;
        /// <summary>
        /// Counts RunAsync calls that returned false. The count is never reset while the window is
        /// open.
        /// </summary>
        private int _errorCount;
        
        /// <summary>
        /// Null text gives 0. Otherwise the text goes through StringUtility.ToHankaku, is trimmed,
        /// and is parsed by StringUtility.GetInt.
        /// </summary>
        public int Code => GetInt(CodeTextBox.Text);
        /// <summary>
        /// Returns true when the code was accepted. It must be assigned before the user can press
        /// OK.
        /// </summary>
        public Func<Task<bool>> RunAsync { get; set; }

        public InputVerificationCodeWindow(UiGlobal uiGlobal, string email)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _uiLocker = new UiLocker(MainPanel, null, this);
            EmailTextBox.Text = email;
            Loaded += (a, b) =>
            {
                CodeTextBox.Focus();
            };
            OkButton.Click += OkButtonClick;
        }

        private static int GetInt(string str)
        {
            return str == null ? 0 : StringUtility.GetInt(StringUtility.ToHankaku(str).Trim(), false);
        }

        public void SetIconFrom(Window window)
        {
            var img = window.Icon;
            if (img == null) return;
            // A window with no icon leaves this window's own icon unchanged.
            Icon = img.Clone();
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // An empty box shows a prompt and does not count as a failed attempt.
            if (string.IsNullOrEmpty(CodeTextBox.Text))
            {
                _uiGlobal.ShowMessage("確認コードを入力して下さい。", Title, MessageBoxButton.OK);
                return;
            }
            using (_uiLocker.Lock())
            {
                if (!await RunAsync())
                {
                    _errorCount += 1;
                    // The first four failures keep the window open for another try; the fifth
                    // brings the count to 5 and closes it.
                    if (_errorCount >= 5) Close();
                    return;
                }
            }
            DialogResult = true;
            Close();
        }
    }
}
