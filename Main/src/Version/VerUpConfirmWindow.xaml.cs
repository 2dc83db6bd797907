/*
 * Asks whether to update to a given version, offering Yes, No, Skip and a link to the history
 * page, and reports the answer through IsYes. The answer buttons and the close box only hide the
 * window rather than close it, so the caller reads IsYes afterwards. After loading, the window
 * waits 10 seconds, then counts down 10 more and hides itself, unless the history link was used or
 * the window is already hidden.
 */
namespace Main.Version
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Windows;
    using CommonData;
    using Main.Data;
    using Main.Data.Sub;
    using Main.Net;
    using UtilitiesLib.Net;

    /// <summary>
    /// VerUpConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class VerUpConfirmWindow
    {
        private readonly VersionInfo _latestVersion;
        private bool _historyOpened;

        public bool IsYes { get; private set; }

        public VerUpConfirmWindow(string msg, string caption, VersionInfo latestVersion, BrowserAccess browserAccess)
        {
            this.InitializeComponent();

            this.MsgTextBlock.Text = msg;
            this.Title = caption;

            this._latestVersion = latestVersion;

            if (IsStandard())
            {
                this.ProTextBlock.Visibility = Visibility.Collapsed;
            }

            this.StatusMessageTextBlock.Visibility = Visibility.Collapsed;

            this.HistoryHyperlink.Click += (a, b) =>
            {
                this.OpenHistoryPage(browserAccess);
            };

            this.YesButton.Click += this.YesButtonClick;

            this.NoButton.Click += (a, b) =>
            {
                this.Hide();
            };

            this.SkipButton.Click += this.SkipButtonClick;

            this.Loaded += this.WindowLoaded;

            this.Closing += this.WindowClosing;
        }

        private static bool IsStandard()
        {
            // Standard means there is no valid license data or the license is empty; in that case
            // the pro label is hidden.
            var lData = Starter.GetValidLData(AppData.GetPcProperty().LicenseCode);

            return lData == null || lData.License.IsEmpty;
        }

        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            await Task.Delay(10000);

            // Stops if the user already answered, which hides the window, or opened the history
            // page.
            if (!this.IsVisible)
            {
                return;
            }

            if (this._historyOpened)
            {
                return;
            }

            this.StatusMessageTextBlock.Visibility = Visibility.Visible;

            // Counts down from 10 to 1, one second per step, and rechecks both exit conditions
            // after each wait.
            for (var i = 10; i > 0; i--)
            {
                this.StatusMessageTextBlock.Text = $"このウィンドウはあと {i} 秒で閉じます";

                await Task.Delay(1000);

                if (this._historyOpened)
                {
                    return;
                }

                if (!this.IsVisible)
                {
                    return;
                }
            }

            this.Hide();
        }

        private void OpenHistoryPage(BrowserAccess browserAccess)
        {
            this.StatusMessageTextBlock.Visibility = Visibility.Collapsed;

            // Once the history page is opened, the automatic hide is abandoned for good.
            this._historyOpened = true;

            var webPage = new WebPageHelper(browserAccess);

            webPage.OpenHistory();
        }

        private void YesButtonClick(object sender, RoutedEventArgs e)
        {
            this.IsYes = true;
            this.Hide();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Closing becomes hiding, so IsYes stays false unless Yes was pressed.
            e.Cancel = true;
            this.Hide();
        }

        private void SkipButtonClick(object sender, RoutedEventArgs e)
        {
            // Stores this version as skipped, so CanUpdate in lazy mode returns false for it until
            // a newer latest version appears.
            AppData.UpdatePcConfig(config =>
            {
                config.SetSkipVer(this._latestVersion);
                return true;
            });


            this.Hide();
        }
    }
}
