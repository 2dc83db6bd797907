/*
 * Keeps a local copy of a shared database current on a dedicated thread. Connect starts Run once;
 * Run loops on an alive check, downloads and applies missing committed data through
 * CheckAndUpdateDb, and waits between rounds on the _lock monitor. MessageReceived dispatches
 * messages pushed by DbApiHelper: commits exactly one age ahead are applied directly, while larger
 * gaps, settings that need a newer data age and arbiter wait timeouts fall back to
 * CheckAndUpdateDbTask on the thread pool. Session loss, network return and power resume set a
 * flag that makes the next round check the session again. LockInfo.RunningStep orders the
 * lifecycle: 0 idle, 1 running, 2 stop requested, 3 thread finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommonData;
using DataStructure.Net;
using DataStructure.Serialization;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using WebApiCommon.Db;
using WebApiCommon.Db.Events;
using WebApiCommon.ShareSpace.UserControl;
using FileUtility = UtilitiesLib.IO.FileUtility;
using JsonUtility = UtilitiesLib.Basic.JsonUtility;

namespace DataStructure.Impl
{
    /// <summary>
    /// 共有DBの最新化処理を行うスレッド。
    /// （外部とのデータ通信に時間を要するため）Programming IF のリクエスト処理スレッドと分離しています。
    /// </summary>
    internal class DbConnectionThread
    {
        private static readonly Logger Log = Logger.Get(nameof(DbConnectionThread));

        /// <summary>
        /// The wait between rounds is 180 s while the last round succeeded with a session and 60 s
        /// otherwise; a pulse on _lock ends the wait early.
        /// </summary>
        private static readonly TimeSpan AliveCheckIntervalOK = TimeSpan.FromSeconds(180);
        private static readonly TimeSpan AliveCheckIntervalNG = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Monitor object for RunningStep and SessionCheckRequest; every PulseAll and Wait on it in
        /// this class happens inside lock(_lock).
        /// </summary>
        private readonly LockInfo _lock = new LockInfo();

        private readonly IImplDatabase _db;
        private readonly DbApiHelper _dbApiHelper;
        private readonly DbAgeArbiter _dbAgeArbiter;

        //コンストラクタで初期化されるが後でクリア
        private DbConnectionParam _connectionParam;
        /// <summary>
        /// Cleared by Disconnect; NotifyEvent then reports nothing to anyone.
        /// </summary>
        private Action<DbConnectionEvent> _eventHandler;

        /// <summary>
        /// Without a connection param or its max ages there is no upper limit, so every commit and
        /// setting age passes the checks in MessageReceived and CheckAndUpdateDb.
        /// </summary>
        private long DbAgeMax => _connectionParam?.MaxAgesInfo?.DbAge ?? long.MaxValue;
        private long SettingAgeMax => _connectionParam?.MaxAgesInfo?.SettingAge ?? long.MaxValue;

        public DbConnectionThread(IImplDatabase db, DbApiHelper dbApiHelper, DbAgeArbiter dbAgeArbiter)
        {
            _db = db;
            _dbApiHelper = dbApiHelper;
            _dbAgeArbiter = dbAgeArbiter;

            // A timeout while waiting in the age arbiter triggers a refresh with session restart.
            dbAgeArbiter.WaitTimeoutAction = WaitTimeoutAction;

            _dbApiHelper.SessionDisconnected += SessionDisconnected;
            _dbApiHelper.MessageReceived += MessageReceived;

            // Network return and power resume both request a session check for the next round.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += PowerModeChangedHandler;
        }

        /// <summary>
        /// Must be called while holding _lock, because Monitor.PulseAll throws outside it.
        /// </summary>
        private void InitStep()
        {
            _lock.RunningStep = 0;
            Monitor.PulseAll(_lock);
        }

        private void SetStep(int step)
        {
            // Math.Max keeps the step from going backwards: if the thread has already set 3, a
            // later Disconnect setting 2 leaves it at 3.
            _lock.RunningStep = Math.Max(_lock.RunningStep, step);
            Monitor.PulseAll(_lock);
        }

        private void RequestSessionCheck()
        {
            lock (_lock)
            {
                _lock.SessionCheckRequest = true;
                // The pulse wakes the wait in RunInternal, so the check happens at once instead of
                // after the interval.
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Reads and clears the flag in one locked step, so each request is consumed by a single
        /// round.
        /// </summary>
        private bool HasSessionCheckRequest()
        {
            lock (_lock)
            {
                var ret = _lock.SessionCheckRequest;
                _lock.SessionCheckRequest = false;
                return ret;
            }
        }

        /// <summary>
        /// ユーザーへの通知
        /// </summary>
        private bool NotifyEvent(DbConnectionStatus status, bool isOk, double progress = 0)
        {
            // The handler runs synchronously on the caller's thread, which may be the run loop or
            // a download in progress.
            var ev = new DbConnectionEvent(status, isOk, progress);
            _eventHandler?.Invoke(ev);
            var ret = ev.ExitRequest; //が true なら終了する。
            return ret;
        }

        private bool NotifyProgress(double progress)
        {
            return NotifyEvent(DbConnectionStatus.Progress, true, progress);
        }

        private void SessionDisconnected(object sender, EventArgs e)
        {
            RequestSessionCheck();
        }

        private void NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                RequestSessionCheck();
            }
        }

        private void PowerModeChangedHandler(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                RequestSessionCheck();
            }
        }

        /// <summary>
        /// async void on a dedicated thread: Finalized is always reported, and an exception
        /// rethrown by RunInternal goes on to the process's unhandled-exception handler.
        /// </summary>
        private async void Run()
        {
            try
            {
                await RunInternal();
            }
            finally
            {
                // Sent after RunInternal's finally has logged out and set step 3, including after
                // an exception or an exit request.
                NotifyEvent(DbConnectionStatus.Finalized, true);
            }
        }

        /// <summary>
        /// 共有DBの最新版を取得するスレッド。
        /// </summary>
        private async Task RunInternal()
        {
            try
            {
                // oldRet records whether the previous round ended successfully; after a failed
                // round the database is updated again even without a session-check request.
                bool oldRet = false;
                bool isFirst = true;
                // Set to false after a failed update, so the same error is not shown every round,
                // and back to true once a session exists.
                var notifyError = true;
                while (true)
                {
                    if (_dbApiHelper.HasSession())
                    {
                        notifyError = true;
                    }

                    var ret = await _dbApiHelper.AliveCheckAsync();
                    // At most two attempts. The loop ends when ret is false, or when no update ran
                    // and ShouldRestart is false. Otherwise RestartMessageAsync is awaited: a true
                    // result ends the loop, and a false result repeats it on i == 0 but on i == 1
                    // marks the round failed and reports a connection error.
                    for (int i = 0; i < 2; i++)
                    {
                        var ok = false;
                        var sessionCheckRequested = HasSessionCheckRequest();
                        if (ret)
                        {
                            // An update runs only after a passing alive check, and only when a
                            // check was requested, there is no session, or the previous round
                            // failed.
                            if (sessionCheckRequested || !_dbApiHelper.HasSession() || !oldRet)
                            {
                                ret = await CheckAndUpdateDb(notifyError: notifyError);
                                if (!ret)
                                {
                                    notifyError = false;
                                }

                                ok = true;
                            }
                        }

                        if (!ret || (!ok && !_dbApiHelper.ShouldRestart()))
                        {
                            break;
                        }
                        else
                        {
                            //接続エラー等の場合は、Session を作り直してみる
                            if (await _dbApiHelper.RestartMessageAsync())
                            {
                                break;
                            }
                            if (i == 0)
                            {
                                continue;
                            }
                            ret = false;
                            _db.InvokeErrorOccurred("共有DBへの接続に失敗しました。");
                            break;
                        }
                    }

                    // Initialized is sent once, after the first round, carrying its result; an
                    // exit request from the handler ends the thread.
                    if (isFirst)
                    {
                        if (NotifyEvent(DbConnectionStatus.Initialized, ret))
                        {
                            break;
                        }

                        isFirst = false;
                    }

                    oldRet = ret;
                    lock (_lock)
                    {
                        //この中で毎回呼ばないのは、他スレッドが Lock しているとブロックされる事を防ぐため
                        if (_lock.RunningStep > 1)
                        {
                            break;
                        }

                        var interval = ret && _dbApiHelper.HasSession() ? AliveCheckIntervalOK : AliveCheckIntervalNG;
                        Monitor.Wait(_lock, interval);
                        if (_lock.RunningStep > 1)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown; the finally below and Run's finally still run.
                StaticLog.Error($"{nameof(DbConnectionThread)}.{nameof(Run)}() 内の予期せぬエラー ({_db.ShareDbId})", ex);
                throw;
            }
            finally
            {
                // Runs on every exit path: it logs out, then sets step 3 and pulses so that a
                // waiting Disconnect can return.
                await _dbApiHelper.LogoutAsync(true);
                lock (_lock)
                {
                    SetStep(3);
                }

                // When the param is in downloading mode, the unique properties it collected in
                // CheckAndUpdateDb are copied into DbCommon.
                if (_connectionParam?.Downloading == true)
                {
                    var p = _connectionParam.UniqueProperties;
                    if (p != null)
                    {
                        _db.Common.SetUniqueProperties(p);
                    }
                }
            }
        }

        private void MessageReceived(object sender, DbMessageEventArgs e)
        {
            // A message that needs a newer function version than this client raises a fatal error
            // inside CheckFuncVer and is then dropped.
            if (!CheckFuncVer(e.FunctionVer))
            {
                return;
            }

            var eventName = e.EventName;
            var bytes = e.Bytes;
            if (eventName.StartsWith("Custom."))
            {
                // Only the prefix is removed, so "Custom.A" is passed on as event id "A".
                var eventId = eventName.Substring("Custom.".Length);
                _db.InvokeCustomDataReceived(eventId, bytes, e.MessageInfo);
            }
            else if (eventName.StartsWith("Db."))
            {
                switch (eventName)
                {
                    case "Db.Commit":
                    {
                        var data = GetContent<CommittedEventContent>(bytes);
                        // Commits above the download limit are ignored.
                        if (data.Age <= DbAgeMax)
                        {
                            UpdateData(data.Content, data.Age, data.DataContainerUri, data.DataName);
                        }

                        break;
                    }
                    case "Db.Setting":
                    {
                        var data = GetContent<SettingChangedEventContent>(bytes);
                        // When the settings need a newer data age than the local one, a refresh
                        // with no threshold starts; that refresh applies the settings at its end
                        // instead of here.
                        if (_db.Age < data.Settings.MinDbAge)
                        {
                            CheckAndUpdateDbTask(long.MaxValue, restart: false);
                        }
                        else if (data.Settings.Age <= SettingAgeMax)
                        {
                            _db.UpdateShareSetting(data.Settings);
                        }
                        break;
                    }
                    case "Db.Restore":
                    {
                        GetContent<RestoreEventContent>(bytes);
                        _db.InvokeErrorOccurred("共有DBリストア中です。", fatal: true, isRestoration: true);
                        break;
                    }
                    case "Db.Delete":
                        GetContent<DeleteEventContent>(bytes);
                        _db.InvokeErrorOccurred("データベースは削除されました。", isDbDeleted: true, fatal: true);

                        break;
                    case "Db.ChangePass":
                    {
                        // Only a password change for the connected user logs the session out, and
                        // it does so synchronously on the message thread.
                        var loginId = GetUserInfo(bytes)?.LoginId;
                        if (loginId != null && loginId == _connectionParam?.UserLoginContent?.Id)
                        {
                            TaskUtility.RunSync(async () => { await _dbApiHelper.LogoutAsync(true); });
                        }

                        break;
                    }
                    case "Db.ResetPass":
                    {
                        var loginId = GetUserInfo(bytes)?.LoginId;
                        if (loginId != null && loginId == _connectionParam?.UserLoginContent?.Id)
                        {
                            // Errors from the re-login are forwarded with their fatal, deleted and
                            // restoration flags.
                            var result = TaskUtility.RunSync(async () => { return await _dbApiHelper.ReLoginAsync(); });
                            if (result.HasError)
                            {
                                _db.InvokeErrorOccurred(result.Error, result.IsFatal, result.IsDbDeleted, result.IsRestoration);
                            }
                        }

                        break;
                    }
                    case "Db.DeleteUser":
                    {
                        var loginId = GetUserInfo(bytes)?.LoginId;
                        if (loginId != null && loginId == _connectionParam?.UserLoginContent?.Id)
                        {
                            _db.InvokeErrorOccurred("ユーザーが削除されました。", true);
                        }

                        break;
                    }
                    case "Db.UpdateUser":
                    {
                        var userInfo = GetUserInfo(bytes);
                        _db.InvokeUserInfoUpdated(userInfo);

                        break;
                    }
                    case "Db.UpdatePermissions":
                        _db.InvokePermissionsUpdated();
                        break;
                }
            }
        }

        private static UserInfoResult GetUserInfo(byte[] bytes)
        {
            return GetContent<SpaceUserEventContent>(bytes)?.UserInfo;
        }

        private bool CheckFuncVer(VersionInfo funcVer)
        {
            // A null version means there is no requirement.
            if (funcVer == null) return true;

            var clientVer = _db.AppVersion;
            if (funcVer.IsGreaterThan(clientVer))
            {
                _db.InvokeErrorOccurred("新しい機能が使われました。Brirarel をバージョンアップして下さい。\n" + $"(現在のバージョン: {clientVer}, 必要なバージョン: {funcVer} 以上)", fatal: true);
                return false;
            }

            return true;
        }

        private static T GetContent<T>(byte[] bytes) where T : class
        {
            return JsonUtility.NetDeserialize<T>(bytes, true);
        }

        private void UpdateData(byte[] committedbytes, long newAge, string containerUri, string dataName)
        {
            // Applies a pushed commit only when it is exactly one age ahead. With local age 10,
            // age 11 is applied and ages up to 10 are ignored; age 13 instead starts a background
            // refresh, which runs only while the local age is still below 13.
            try
            {
                using (_dbAgeArbiter.Begin())
                {
                    var oldAge = _db.Age;
                    if (newAge <= oldAge)
                    {
                        return;
                    }

                    if (oldAge + 1 < newAge) //newAge が大きすぎる
                    {
                        CheckAndUpdateDbTask(newAge, restart: false);
                        return;
                    }

                    // Without inline bytes, the data is downloaded by name to a temp file and read
                    // back.
                    if (committedbytes == null)
                    {
                        var tempFilePath = _dbApiHelper.GetTempFilePath(dataName);
                        _dbApiHelper.DownloadToFile(containerUri, dataName, tempFilePath);
                        committedbytes = System.IO.File.ReadAllBytes(tempFilePath);
                    }

                    // Applied under the database write lock, with edit verification suppressed.
                    using (_db.BeginWriteLock())
                    {
                        using (DebugSetting.BeginToSuppressVerifyEdit())
                        {
                            ApplyCommittedData(committedbytes, newAge);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StaticLog.Error(@"共有DBの更新通知を処理できませんでした。" + $" ({_db.ShareDbId})", e);
                _db.InvokeErrorOccurred("共有DBの更新通知を処理できませんでした。");
                return;
            }

            // A failed size check also skips the data-changed event.
            if (!_db.CheckDbSize())
            {
                return;
            }

            _db.InvokeDataChanged(newAge, false);
        }

        private void WaitTimeoutAction(long waitingAge)
        {
            CheckAndUpdateDbTask(waitingAge, restart: true);
        }

        /// <summary>
        /// Runs on the thread pool. With restart true, a second attempt follows unless
        /// RestartMessageAsync returns true. The result of CheckAndUpdateDb is not looked at here.
        /// </summary>
        public Task CheckAndUpdateDbTask(long thresholdAge, bool restart)
        {
            return Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    await CheckAndUpdateDb(thresholdAge);
                    if (!restart)
                    {
                        break;
                    }

                    //接続エラー等の場合は、Session を作り直してみる
                    if (await _dbApiHelper.RestartMessageAsync())
                    {
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// 共有DBの最新版を取得するメソッド。DB に接続している必要があります。
        /// </summary>
        /// <param name="thresholdAge">自身の Age がこの値以上の場合は取得を行わない。</param>
        /// <param name="notifyError">Error 表示するかどうか (デフォルトでは true)。</param>
        private async Task<bool> CheckAndUpdateDb(long thresholdAge = long.MaxValue, bool notifyError = true)
        {
            DbSettingsContent settings = null;
            // Stays -1 when nothing was downloaded, so no data-changed event is raised at the end.
            long lastAge = -1;
            var ok = true;

            // The arbiter scope and the data-changed suppression cover the whole download and
            // apply; the size check, data-changed event and settings update come after both are
            // released.
            using (_dbAgeArbiter.Begin())
            using (_db.Common.BeginToSuppressDataChanged())
            {
                // Being already at or past the threshold counts as success.
                if (thresholdAge <= _db.Age)
                {
                    return true;
                }

                string[] tempFilePaths = null;
                try
                {
                    // A true return means the handler asked to stop; the method then returns false
                    // without reporting an error.
                    if (NotifyProgress(0))
                    {
                        return false;
                    }

                    var age = _db.Age;
                    var settingAge = _db.ShareSettingAge;

                    // Sends the local data and setting ages; the response carries settings, unique
                    // properties and, when HasData is true, the names of data to download.
                    var responseContent = await _dbApiHelper.AgeCheckAsync(age, settingAge, _connectionParam?.GetAgeCheckOption());
                    var ret = DbApiResult.FromResponse(responseContent);
                    if (ret.HasError)
                    {
                        if (notifyError)
                        {
                            _db.InvokeErrorOccurred(ret);
                        }

                        return false;
                    }

                    settings = responseContent.Settings;
                    _connectionParam?.SetUniqueProperties(responseContent.UniqueProperties);
                    if (responseContent.HasData())
                    {
                        var progress = new DbUpdateProgress(responseContent.DataNames.Length);
                        if (NotifyProgress(progress.GetInitProgress()))
                        {
                            return false;
                        }

                        // Blobs are applied through ApplyCommittedData and progress is reported
                        // through NotifyProgress. If Done is false, the method returns false.
                        var downloader = new DbBlobDownloader(_db, _dbApiHelper, responseContent, progress)
                        {
                            NotifyProgress = NotifyProgress,
                            ApplyCommittedData = ApplyCommittedData
                        };
                        downloader.RunDownloadBlobs();
                        downloader.RunApplyBlobs();
                        downloader.WaitForComplete();

                        // The temp paths are captured before the Done check, so the finally block
                        // deletes the files even when the download did not finish.
                        tempFilePaths = downloader.DownloadedFilePaths;
                        lastAge = downloader.LastAge;
                        if (!downloader.Done())
                        {
                            return false;
                        }
                    }

                    // Recorded only when no exception occurred; the settings age is 0 when no
                    // settings came back.
                    _connectionParam?.SetDownloadedAges(lastAge, settings?.Age ?? 0);
                }
                catch (NetHelperException)
                {
                    if (notifyError)
                    {
                        _db.InvokeErrorOccurred("共有DBの取得に失敗しました。");
                    }

                    ok = false;
                }
                catch (Exception ex)
                {
                    if (notifyError)
                    {
                        StaticLog.Error($"共有DBのデータ処理に失敗しました。 ({_db.ShareDbId})", ex);
                        _db.InvokeErrorOccurred("共有DBのデータ処理に失敗しました。");
                    }

                    ok = false;
                }
                finally
                {
                    if (tempFilePaths != null)
                    {
                        foreach (var dataName in tempFilePaths)
                        {
                            if (!string.IsNullOrEmpty(dataName))
                            {
                                FileUtility.SafeDeleteFile(dataName);
                            }
                        }
                    }

                    // Progress 1 is sent on every path, including the early returns above.
                    NotifyProgress(1);
                }
            }

            if (!_db.CheckDbSize())
            {
                return false;
            }

            if (lastAge > 0)
            {
                _db.InvokeDataChanged(lastAge, false);
            }

            // Settings are applied only after a run without exceptions, and only when their age is
            // within SettingAgeMax.
            if (ok && settings != null && settings.Age <= SettingAgeMax)
            {
                _db.UpdateShareSetting(settings);
            }

            return ok;
        }

        private void ApplyCommittedData(byte[] bytes, long newAge)
        {
            ApplyCommittedData(_db, bytes, newAge);
        }

        internal static void ApplyCommittedData(IImplDatabase db, byte[] bytes, long newAge)
        {
            //WriteTransactionLog().Wait()はしてはいけない
            db.WriteTransactionLog(bytes, newAge);

            // The SharedContext filled while reading the transaction is the one handed to
            // NetApplyTransaction.
            var transaction = db.CreateTransaction();
            var sharedContext = new SharedContext();
            using (var r = DbStream.GetCommittedTransactionReader(bytes))
            {
                transaction.ReadContent(r, sharedContext);
            }

            db.NetApplyTransaction(transaction, newAge, sharedContext);
        }

        public void Connect(DbConnectionParam param)
        {
            // The parameters and handler are replaced on every call, but the thread starts only
            // from step 0; a Connect while the thread is running just swaps them.
            _connectionParam = param;
            _eventHandler = param.EventHandler;
            _dbApiHelper.UserLoginContent = param.UserLoginContent;
            lock (_lock)
            {
                if (_lock.RunningStep > 0)
                {
                    return;
                }

                SetStep(1);
                var thread = new System.Threading.Thread(Run);
                thread.Start();
            }
        }

        /// <summary>
        /// Sets step 2 and pulses the run loop, then waits up to 30 s for each pulse (5 s when
        /// aborting) until step 3. A wait that times out gives up. Either way the step returns to 0
        /// so Connect can start a new thread, and _eventHandler is cleared even if waiting throws.
        /// </summary>
        public void Disconnect(bool isAbort = false)
        {
            try
            {
                lock (_lock)
                {
                    if (_lock.RunningStep == 0)
                    {
                        return;
                    }

                    SetStep(2);
                    while (_lock.RunningStep < 3)
                    {
                        //3回目を待つ間、DBの削除待ちになる事がある。
                        var seconds = isAbort ? 5 : 30;
                        if (!Monitor.Wait(_lock, seconds * 1000))
                        {
                            break;
                        }
                    }

                    InitStep();
                }
            }
            finally
            {
                _eventHandler = null;
            }
        }

        private static bool HasError(DbResponse dbResponse)
        {
            // A missing response counts as an error.
            return dbResponse == null || dbResponse.HasError;
        }

        private class LockInfo
        {
            public int RunningStep { get; set; }

            /// <summary>
            /// AliveCheck の代わりに実行する要求用フラグ
            /// </summary>
            public bool SessionCheckRequest { get; set; }
        }
    }
}
