/*
 * Shows BrowserSettingPane in a modal window and returns the chosen BrowserSetting. Open blocks in
 * ShowDialog until the window hides itself, either after OK passes the pane's check or when the
 * user closes it. Closing is cancelled and turned into Hide, so SettingResult stays readable
 * afterwards. It remains the default new BrowserSetting unless OK succeeded.
 */
using System.ComponentModel;
using System.Windows;
using UtilitiesLib.Net;

namespace Main.PcSetting {
    /// <summary>
    /// BrowserSettingSimpleWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class BrowserSettingSimpleWindow {
        public static BrowserSetting Open(BrowserAccess browserAccess) {
            var window = new BrowserSettingSimpleWindow(browserAccess) {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            window.ShowDialog();

            return window.SettingResult;
        }
        private BrowserSetting SettingResult { get; set; } = new BrowserSetting();

        public BrowserSettingSimpleWindow(BrowserAccess browserAccess) {
            InitializeComponent();

            // The pane needs the installed-browser list before the OK button can validate.
            BrowserSettingPane.Initialize(browserAccess);

            OkButton.Click += OkButtonClick;
            Closing += WindowClosing;
        }


        private void WindowClosing(object sender, CancelEventArgs e) {
            // Cancelling the close and hiding still ends ShowDialog, but the window is not closed.
            e.Cancel = true;
            Hide();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e) {
            var checkContext = new PcSettingCheckContext();
            // CheckSetting fills checkContext.BrowserType, which GetContent below relies on.
            var message = BrowserSettingPane.CheckSetting(checkContext);
            if (message != null) {
                // On a failed check the window stays open so the user can correct the choice.
                System.Windows.Forms.MessageBox.Show(message, Title);
                return;
            }

            var content = new PcSettingContent();
            BrowserSettingPane.GetContent(content, checkContext);

            SettingResult = content.Browser.GetBrowserSetting();

            Hide();
        }
    }
}
