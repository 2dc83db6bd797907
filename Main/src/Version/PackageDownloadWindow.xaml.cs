/*
 * Downloads one file from a URI to a local path while showing progress, and exposes the outcome
 * through IsSuccess. The constructor starts RunDownload on a pool task, and the progress and
 * completion callbacks are sent to the UI thread through the Dispatcher. A cancel can come before
 * or after the download client exists, so a lock-guarded pair of _client and _cancelRequest
 * decides who stops it. End marks the window finished before closing it, and a failed or cancelled
 * download deletes its partial file.
 */
namespace Main.Version
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using Main.Net;

    /// <summary>
    /// PackageDownloadWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PackageDownloadWindow
    {
        /// <summary>
        /// Guards _client and _cancelRequest together, so a cancel issued while DownloadFileAsync
        /// is still starting still stops it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly NetHelper _netHelper;
        private readonly Uri _uri;
        private readonly string _path;
        private DownloadClient _client;
        private bool _cancelRequest;

        /// <summary>
        /// Set by End; once true, WindowClosing closes without asking for confirmation.
        /// </summary>
        private bool _isEnd;

        public bool IsSuccess { get; private set; }

        public PackageDownloadWindow(NetHelper netHelper, Uri uri, string path, string title)
        {
            this.InitializeComponent();

            this._netHelper = netHelper;
            this._uri = uri;
            this._path = path;
            this.Title = title;

            this.CancelButton.Click += (a, b) =>
            {
                this.DoCancel();
                this.End();
            };

            this.Closing += this.WindowClosing;

            this.SetProgress(0);

            Task.Run(new Action(this.RunDownload));
        }

        private void RunDownload()
        {
            // Catches a cancel made before the task ran; the check under the lock below covers one
            // made during DownloadFileAsync.
            if (this._cancelRequest)
            {
                return;
            }

            var client = this._netHelper.DownloadFileAsync(this._uri, this._path,
                this.DownloadFileCompleted, this.DownloadProgressChanged);

            var cancel = false;
            lock (this._lock)
            {
                this._client = client;
                if (client != null && this._cancelRequest)
                {
                    cancel = true;
                }
            }

            // DoCancel ran while no client was stored and only set the flag, so the stop has to
            // happen here.
            if (cancel)
            {
                client.Stop();

                return;
            }

            // A null client means the download never started; the message and End are sent to the
            // UI thread because this runs on a pool thread.
            if (client == null)
            {
                this.DeleteDownloadFile();

                Action action = () =>
                {
                    MessageBox.Show("ダウンロードが開始できません。", this.Title);

                    this.End();
                };

                this.Dispatcher.BeginInvoke(action);
            }
        }

        private void DeleteDownloadFile()
        {
            try
            {
                System.IO.File.Delete(this._path);
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore
            }
            catch (System.IO.IOException)
            {
                // Ignore
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Fraction from 0 to 1: for example, 512 of 2048 bytes gives 0.25, which SetProgress
            // shows as 25 percent.
            var rate = (double)e.BytesReceived / e.TotalBytesToReceive;

            Action action = () =>
            {
                this.SetProgress(rate);
            };

            this.Dispatcher.BeginInvoke(action);
        }

        private void SetProgress(double rate)
        {
            this.MainProgressBar.Value = rate;
            this.ProgressTextBlock.Text = $"{rate:P0}";
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The partial file is removed on the callback thread, before the UI is told.
            if (e.Cancelled || e.Error != null)
            {
                this.DeleteDownloadFile();
            }

            Action action = () =>
            {
                this.Completed(e);
            };

            this.Dispatcher.BeginInvoke(action);
        }

        private void Completed(AsyncCompletedEventArgs args)
        {
            // A cancel shows no message and leaves IsSuccess false; only a clean finish fills the
            // bar and sets IsSuccess.
            if (!args.Cancelled)
            {
                if (args.Error != null)
                {
                    MessageBox.Show("ダウンロードに失敗しました。", this.Title);
                }
                else
                {
                    this.SetProgress(1);

                    this.IsSuccess = true;
                }
            }

            this.End();
        }

        private void DoCancel()
        {
            lock (this._lock)
            {
                // If the client is already stored it is stopped now; otherwise the flag is left
                // for RunDownload to act on.
                if (this._client != null)
                {
                    this._client.Stop();
                }
                else
                {
                    this._cancelRequest = true;
                }
            }
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (this._isEnd)
            {
                return;
            }

            // Closing from the title bar asks first: Yes cancels the download and lets the window
            // close, No keeps it open.
            var result = MessageBox.Show(
                "ダウンロードをキャンセルしますか？", this.Title, MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                this.DoCancel();
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void End()
        {
            // Must be set before Close so that WindowClosing does not prompt again.
            this._isEnd = true;
            this.Close();
        }
    }
}
