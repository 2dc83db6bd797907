/*
 * Downloads a list of blobs to temp files and applies them to the database in list order, with
 * download and apply running as two background tasks. Downloads fill DownloadedFilePaths by index,
 * and the applier polls that array slot by slot. Either side can set _isCancel to stop the other,
 * and the first exception is kept for Done. Callers start both Run methods, then call
 * WaitForComplete, then Done.
 */
using DataStructure.Net;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UtilitiesLib.IO;
using WebApiCommon.Db;

namespace DataStructure.Impl
{
    internal class DbBlobDownloader
    {
        private readonly IImplDatabase _db;
        private readonly DbApiHelper _dbApiHelper;

        private readonly string[] _names;
        private readonly long[] _ages;
        private readonly string _containerUri;
        private readonly DbUpdateProgress _progress;

        private bool _isCancel;
        private Exception _exception;

        private int _nameIndex;

        public string[] DownloadedFilePaths { get; }

        public Func<double, bool> NotifyProgress { get; set; }

        public Action<byte[], long> ApplyCommittedData { get; set; }

        public long LastAge { get; set; } = -1;

        private readonly object _lock = new object();
        private bool _isDownloadDone;
        private bool _isApplyDone;

        public DbBlobDownloader(IImplDatabase db, DbApiHelper dbApiHelper, AgeCheckResponse response, DbUpdateProgress progress)
        {
            _db = db;
            _dbApiHelper = dbApiHelper;

            _names = response.DataNames;
            _ages = response.DataAges;
            _containerUri = response.DataContainerUri;
            _progress = progress;

            DownloadedFilePaths = new string[_names.Length];
        }

        public void RunDownloadBlobs()
        {
            Task.Run(() => { DownloadBlobs(); });
        }

        public void RunApplyBlobs()
        {
            Task.Run(() => { ApplyBlobs(); });
        }

        private void DownloadBlobs()
        {
            try
            {
                Parallel.For(0, _names.Length, (i, loopState) =>
                {
                    // Indices come from a locked counter rather than i. The next download to start
                    // is therefore always the lowest index not yet taken, matching the order
                    // ApplyBlobs reads them.
                    var index = GetNameIndex();
                    var fileName = _names[index];
                    var filePath = _dbApiHelper.GetTempFilePath(fileName);

                    _dbApiHelper.DownloadToFile(_containerUri, fileName, filePath);

                    DownloadedFilePaths[index] = filePath;

                    // Cancellation is checked only after a download finishes. Stop prevents new
                    // iterations from starting but does not interrupt running ones.
                    if (_isCancel)
                    {
                        loopState.Stop();
                    }
                });
            }
            catch (Exception e)
            {
                // Parallel.For wraps iteration failures in an AggregateException. Only the first
                // exception from either task is kept, and setting _isCancel makes the applier stop
                // polling.
                if (_exception == null)
                {
                    _exception = e;
                }
                _isCancel = true;
            }
            finally
            {
                // The flag is set and pulsed under _lock even on failure, so WaitForComplete
                // cannot miss it.
                lock (_lock)
                {
                    _isDownloadDone = true;
                    Monitor.PulseAll(_lock);
                }
            }
        }

        private int GetNameIndex()
        {
            lock (_lock)
            {
                return _nameIndex++;
            }
        }

        /// <summary>
        /// Polls every 500 ms until the slot is filled. Returns null once either side cancels,
        /// which ends the apply loop.
        /// </summary>
        private string GetDownloadedFilePath(int index)
        {
            while (!_isCancel)
            {
                var filePath = DownloadedFilePaths[index];
                if (filePath != null)
                {
                    return filePath;
                }

                // 200 ms では進捗のログが流れすぎてしまうので 500 ms にしておきます。
                Thread.Sleep(500);
            }
            return null;
        }

        private void ApplyBlobs()
        {
            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                long limit = 200;

                using (_db.BeginWriteLock())
                using (DebugSetting.BeginToSuppressVerifyEdit())
                {
                    for (var i = 0; i < _names.Length; i++)
                    {
                        var filePath = GetDownloadedFilePath(i);
                        if (filePath == null)
                        {
                            break;
                        }

                        var age = _ages[i];
                        // Only blobs newer than the current database age are applied. For example,
                        // with Age 5 and ages [4, 6, 7], the first is skipped and LastAge ends at
                        // 7.
                        if (age > _db.Age)
                        {
                            var bytes = File.ReadAllBytes(filePath);

                            FileUtility.SafeDeleteFile(filePath);
                            DownloadedFilePaths[i] = null;

                            ApplyCommittedData(bytes, age);

                            LastAge = age;

                            // 200 ms 間隔でチェックします。
                            if (stopwatch.ElapsedMilliseconds >= limit)
                            {
                                // A true return means cancel: it ends this loop and, through
                                // _isCancel, the download loop.
                                if (NotifyProgress(_progress.GetApplyProgress(i)))
                                {
                                    _isCancel = true;
                                    break;
                                }
                                // The next deadline is measured from now, not from the previous
                                // limit.
                                limit = stopwatch.ElapsedMilliseconds + 200L;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_exception == null)
                {
                    _exception = e;
                }
                _isCancel = true;
            }
            finally
            {
                lock (_lock)
                {
                    _isApplyDone = true;
                    Monitor.PulseAll(_lock);
                }
            }
        }

        public void WaitForComplete()
        {
            lock (_lock)
            {
                // This waits for both flags, so it blocks until both Run methods have been started
                // and have finished.
                while (!_isDownloadDone || !_isApplyDone)
                {
                    Monitor.Wait(_lock);
                }
            }
        }

        /// <summary>
        /// 正常終了したら true、中断したら false を戻します。
        /// 例外が発生した場合は、その例外も投げます。
        /// </summary>
        public bool Done()
        {
            // A stored exception takes precedence over cancellation and is rethrown.
            if (_exception != null)
            {
                throw _exception;
            }

            // 中断は false
            return !_isCancel;
        }
    }
}
