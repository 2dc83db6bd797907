/*
 * Downloads one URI to a file path with WebClient asynchronously, passing progress and completion
 * on to handlers supplied by the caller. Start builds a client, wires its events and begins the
 * download. When Start(true) was used and the download ends with an error, the completion handler
 * clears the current client and calls Start(false) once with the default proxy, and only that
 * retry's outcome reaches the caller. On success the proxy that worked is passed to the success
 * action. Stop and Start share _isStarted, _currentClient and _stopRequest under _lock, and Reset
 * disposes the client and clears all three before completion is reported.
 */
using System;
using System.ComponentModel;
using System.Net;
using UtilitiesLib.Log;

namespace Main.Net
{
    /// <summary>
    /// ファイルダウンロードを行うクラス
    /// </summary>
    public class DownloadClient
    {
        private readonly Uri _uri;

        private readonly string _path;

        private readonly AsyncCompletedEventHandler _downloadFileCompleted;

        private readonly DownloadProgressChangedEventHandler _downloadProgressChanged;

        private readonly Action<IWebProxy> _successAction;

        private bool _isStarted;

        private WebClient _currentClient;

        private bool _stopRequest;

        private readonly object _lock = new object();

        private static readonly Logger Log = Logger.Get("DownloadClient");

        /// <summary>
        /// DownloadClientクラスのコンストラクタ
        /// </summary>
        /// <param name="uri">ダウンロード先のURI</param>
        /// <param name="path">保存先のファイルパス</param>
        /// <param name="downloadFileCompleted">ダウンロード完了後のイベント</param>
        /// <param name="downloadProgressChanged">ダウンロード進捗通知のイベント</param>
        /// <param name="successAction">ダウンロード完了かつ成功時の処理</param>
        internal DownloadClient(Uri uri, string path, AsyncCompletedEventHandler downloadFileCompleted,
            DownloadProgressChangedEventHandler downloadProgressChanged, Action<IWebProxy> successAction)
        {
            _uri = uri;
            _path = path;
            _downloadFileCompleted = downloadFileCompleted;
            _downloadProgressChanged = downloadProgressChanged;
            _successAction = successAction;
        }
        
        /// <summary>
        /// ダウンロードを開始する
        /// </summary>
        /// <param name="nullProxy">ダウンロードに失敗した際にプロキシを取得し直して試す</param>
        /// <returns>開始に成功したらtrue</returns>
        public bool Start(bool nullProxy)
        {
            // A second Start while a client is registered does nothing and returns false.
            if (_currentClient != null)
            {
                return false;
            }

            var client = new WebClient();

            if (nullProxy)
            {
                // A null Proxy makes WebClient connect directly, bypassing any configured proxy.
                client.Proxy = null;
            }

            if (_downloadProgressChanged != null)
            {
                client.DownloadProgressChanged += (sender, args) =>
                {
                    _downloadProgressChanged(this, args);
                };
            }

            client.DownloadFileCompleted += (sender, args) =>
            {
                if (!args.Cancelled && args.Error == null)
                {
                    // Receives the proxy this attempt actually used, which is null for the direct
                    // attempt.
                    _successAction(client.Proxy);
                }

                // Only an attempt started with nullProxy true retries, and the retry is
                // Start(false), so there is at most one retry.
                if (nullProxy && args.Error != null)
                {
                    lock (_lock)
                    {
                        // Cleared first so the guard at the top of Start lets the retry through.
                        _currentClient = null;
                    }
                    if (!Start(false))
                    {
                        Reset();
                        NotifyError(new WebException("リトライ開始失敗。"));
                    }
                    // Skips the caller's completion handler for the failed first attempt, since
                    // the retry reports its own completion.
                    return;
                }

                Reset();

                if (_downloadFileCompleted != null)
                {
                    _downloadFileCompleted(this, args);
                }
            };

            try
            {
                client.DownloadFileAsync(_uri, _path);
                // The stop check covers a Stop made while no client was registered, for example
                // between the first attempt and its retry, when _isStarted is still true.
                lock (_lock)
                {
                    _isStarted = true;
                    _currentClient = client;
                    if (_stopRequest)
                    {
                        client.CancelAsync();
                    }
                }
                return true;
            }
            catch (WebException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            // Reached only when DownloadFileAsync threw, so the unused client is disposed.
            client.Dispose();
            return false;
        }

        private void Reset()
        {
            lock (_lock)
            {
                // Disposes the finished client while clearing the state; a null client is allowed
                // by using.
                using (_currentClient)
                {
                    _isStarted = false;
                    _currentClient = null;
                    _stopRequest = false;
                }
            }
        }

        private void NotifyError(Exception error)
        {
            if (_downloadFileCompleted != null)
            {
                // Reports the error through the same completion handler, with Cancelled false.
                _downloadFileCompleted(this, new AsyncCompletedEventArgs(error, false, null));
            }
        }

        /// <summary>
        /// ダウンロードを中止する
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                // A Stop before any Start is not remembered, so a later Start runs normally.
                if (!_isStarted)
                {
                    return;
                }

                _stopRequest = true;
                if (_currentClient != null)
                {
                    _currentClient.CancelAsync();
                }
            }
        }
    }
}
