/*
 * Shows the running version, a pro indicator and a download-page button, then checks the latest
 * version in the background once the window has loaded.
 */
namespace Main.Version
{
    using System.Threading.Tasks;
    using System.Windows;
    using DataStructure.Config;
    using Main.Data;
    using Main.Net;
    using UiSupporting;

    /// <summary>
    /// VersionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class VersionWindow : Window
    {
        private readonly Restriction _restriction;

        public VersionWindow(UiGlobal uiGlobal)
        {
            this.InitializeComponent();

            this.Title = MainInfo.AppName + " のバージョン";
            this.VersionTextBlock.Text = AppData.ProductVersion.ToString();

            this._restriction = uiGlobal.Restriction;
            this.ProCanvas.Visibility = this._restriction.IsPro ? Visibility.Visible : Visibility.Collapsed;

            var webPage = new WebPageHelper(uiGlobal);

            this.DownloadButton.Click += (a, b) =>
            {
                webPage.OpenDownload();
            };

            this.CloseButton.Click += (a, b) =>
            {
                this.Close();
            };

            this.Loaded += this.WindowLoaded;

            this.ShowMessage("最新バージョンを確認中...");
        }

        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so the check runs only once, even if Loaded fires again.
            this.Loaded -= this.WindowLoaded;

            // CreateInstance waits for the web request and returns its result directly, so it runs
            // on a pool thread; after the await, execution resumes on the UI thread for
            // ShowMessage.
            var updater = await Task.Run(() =>
            {
                return VersionUpdater.CreateInstance(this._restriction, AppData.AppSetting.VerInfoUrl);
            });

            // A null updater means the check failed; a non-lazy CanUpdate ignores any skipped
            // version, so a newer version is always reported.
            if (updater == null)
            {
                this.ShowMessage("現在、最新バージョン不明");
            }
            else if (updater.CanUpdate())
            {
                this.ShowMessage($"最新は {updater.LatestVersion} です");
            }
            else
            {
                this.ShowMessage("最新をお使いです");
            }
        }

        private void ShowMessage(string msg)
        {
            // Each status message is wrapped in full-width parentheses.
            this.MessageTextBlock.Text = $"（{msg}）";
        }
    }
}
