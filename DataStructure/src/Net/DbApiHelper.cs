/*
 * Wraps the shared-database web API around a single session held in _sessionInfo.
 * LoginInternalAsync creates that session, PostAsync stamps it onto every request, and PostAsync
 * clears it when the server reports an invalid session. Login, re-login and logout run one at a
 * time through _serialTaskRunner, so concurrent callers cannot log in twice. AliveCheckAsync adds
 * elapsed connection time to an access blob and checks it against the monthly limit.
 * RestartMessageAsync subscribes to a message topic and raises pushed messages as MessageReceived.
 * Transactions are serialized to a temp file and sent inline or as an uploaded blob before
 * CommitAsync. SetDatabase must run before any login, because login reads _db.
 */
namespace DataStructure.Net;

using CommonData;
using DataStructure.Impl;
using DataStructure.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using WebApiCommon;
using DataStructure.EditLock;

public delegate (string AddresseId, string BlobName) DataBlobUploadProc(string categoryName, DateTime timeStamp);

/// <summary>マルチスレッドで使えるようにログイン関係の呼び出しをシリアル化する</summary>
internal class DbApiHelper
{
    private static readonly Logger Log = Logger.Get("DbApiHelper");
    /// <summary>
    /// Serialized transactions of at most 10 * 1024 = 10240 bytes travel inline in the Commit
    /// request. Anything larger is uploaded as a blob first and only its name is sent.
    /// </summary>
    private const int CommitRequestDataMax = 10 * 1024;
    /// <summary>
    /// Fraction of the monthly access-time limit at which CheckAccessTimeStatus raises its one-time
    /// notice. With a 36000 s limit, the notice fires once the total reaches 32400 s.
    /// </summary>
    private const double ShareSpaceConsumptionRateLimit = 0.9;

    private readonly INetHelper _netHelper;
    private readonly bool _allowMultipleLogins;
    private readonly string _tempDir;
    private readonly Action<ShareSpaceResult> _shareSpaceResultAction;
    /// <summary>
    /// Backs BeginLogin. Each login, re-login and logout holds its scope for the whole operation.
    /// </summary>
    private readonly SerialTaskRunner _serialTaskRunner = new SerialTaskRunner();
    /// <summary>
    /// Null until SetDatabase is called. Login reads ShareDbId and Restriction from it, and errors
    /// and notices are raised through it.
    /// </summary>
    private IImplDatabase _db;
    /// <summary>
    /// Fetched on the first login and then reused. Logout leaves it in place, so later logins skip
    /// the fetch.
    /// </summary>
    private SecureTerminal _secureTerminal;
    /// <summary>
    /// Null means not logged in. It is replaced only through SetSession, while other members update
    /// fields of the current instance (URIs, alive time).
    /// </summary>
    private SessionInfo _sessionInfo;
    /// <summary>
    /// Ten minutes until the first successful login replaces it with the server's
    /// SessionTimeoutSec. It is passed to ShouldDisconnect to decide whether a session has expired.
    /// </summary>
    private TimeSpan _sessionTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// It is only ever set to true, so the warning fires at most once per helper, even across later
    /// sessions.
    /// </summary>
    private bool _notifyShareSpaceConsumptionInfo; // 重複して WARNING 警告を出さない為のフラグ

    /// <summary>
    /// Both events start with empty handlers, so they can be raised without null checks.
    /// </summary>
    public event EventHandler<DbMessageEventArgs> MessageReceived = (a, b) => { };
    public event EventHandler SessionDisconnected = (a, b) => { };
    public UserLoginContent UserLoginContent { get; set; } // ユーザが用途で参照できるデータ

    /// <summary>マスター用 DB ダウンロードによるアクセス負荷軽減のため、ダウンロード時は最終書込日だけ見て、サーバ接続しない</summary>
    public bool DbDownloading { get; set; }

    /// <summary>
    /// The temp directory is read once here. shareSpaceResultAction may be null, because it is
    /// invoked with ?. after login.
    /// </summary>
    public DbApiHelper(INetHelper netHelper, Action<ShareSpaceResult> shareSpaceResultAction, bool allowMultipleLogins = false)
    {
        _netHelper = netHelper;
        _allowMultipleLogins = allowMultipleLogins;
        _tempDir = netHelper.GetTempDir();
        _shareSpaceResultAction = shareSpaceResultAction;
    }

    /// <summary>
    /// Must be called before any login or check, since those dereference _db without a null check.
    /// </summary>
    internal void SetDatabase(IImplDatabase db)
    {
        _db = db;
    }

    private DbId GetDbId() => _db.ShareDbId;

    public bool HasSession() => _sessionInfo != null;

    /// <summary>セッションの設定:通知したりする</summary>
    private void SetSession(SessionInfo sessionInfo)
    {
        // Reference comparison, so setting the same instance again, or null twice, raises no
        // SessionChanged.
        var change = _sessionInfo != sessionInfo;
        _sessionInfo = sessionInfo;
        if (change) { _db?.InvokeSessionChanged(); }
    }

    /// <summary>ログイン関係の API は全部シリアル実行</summary>
    private IDisposable BeginLogin() => _serialTaskRunner.Begin();

    public string GetTempFilePath(string name) => Path.Combine(_tempDir, name);

    /// <summary>
    /// Returns true when there is no session, when an expired session was just logged out, or when
    /// the access blob was updated. It returns false when fetching a new URI fails, or on a blob
    /// error other than AccessError.
    /// </summary>
    public async Task<bool> AliveCheckAsync()
    {
        var info = _sessionInfo;
        if (info == null) { return true; }
        // An expired session is dropped without adding access time, and listeners get
        // SessionDisconnected.
        if (info.ShouldDisconnect(_sessionTimeout))
        {
            await LogoutAsync(false).ConfigureAwait(true);
            SessionDisconnected(this, EventArgs.Empty);
            return true;
        }
        // The delta is computed once before the loop, so a retry adds the same amount rather than
        // a re-measured one.
        var delta = info.GetAliveTimeDelta();
        for (var retry = 0; retry < 2; retry++) // 2回目は accessBlobUri 取得し直して、再実行
        {
            if (retry > 0)
            {
                // Reached only after an AccessError, which points to an outdated blob URI, so a
                // fresh one is requested before the second attempt.
                var response = await PostAsync<DbLoginResponse, DbRequest>("GetAccessBlobUri", new DbRequest()).ConfigureAwait(false);
                if (response == null || response.HasError) { return false; }
                info.AccessBlobUri = response.AccessBlobUri;
            }
            try
            {
                // The callback's bool becomes result. It is true only when delta was added to the
                // stored total.
                var result = await _netHelper.UpdateBlobAsync<AccessContent>(info.AccessBlobUri, content =>
                {
                    // Over the monthly limit: a fatal error is raised and nothing is added, so
                    // AddAliveTime is skipped below.
                    if (!info.CanAccess(content.TotalAccessTimeSec))
                    {
                        _db.InvokeErrorOccurred("接続時間オーバーです。このスペースに対する今月分の接続時間を使い切りました。", isFatal: true);
                        return false;
                    }

                    CheckAccessTimeStatus(content.TotalAccessTimeSec, info.AccessTimeLimitSec);
                    // A zero or negative delta leaves the stored total unchanged, and result is
                    // false.
                    if (delta <= TimeSpan.Zero) { return false; }
                    content.TotalAccessTimeSec += delta.TotalSeconds;
                    return true;
                })
                .ConfigureAwait(true);
                info.AccessOk();
                // Local alive time advances only when the stored total actually grew, keeping the
                // two in step.
                if (result && delta > TimeSpan.Zero) { info.AddAliveTime(delta); }
                return true;
            }
            catch (NetHelperException ne)
            {
                // Only AccessError leads to a retry with a new URI. Two AccessErrors in a row fall
                // out of the loop and return false.
                if (ne.Cause != NetHelperException.ErrorCause.AccessError) { return false; }
                continue;
            }
        }
        return false;
    }

    /// <summary>
    /// A null total counts as 0, and a limit of 0 or less disables the notice. Example: limit 7200
    /// and total 6480 give 0.9 × 7200 = 6480 ≤ 6480, so the notice fires, with n = Math.Round(90) =
    /// 90.
    /// </summary>
    private void CheckAccessTimeStatus(double? totalAccessTimeSec, double accessTimeLimitSec)
    {
        if (_notifyShareSpaceConsumptionInfo) { return; }
        var a = totalAccessTimeSec ?? 0;
        if (accessTimeLimitSec > 0 && accessTimeLimitSec * ShareSpaceConsumptionRateLimit <= a) // 共有スペースを９割以上消費した場合は WARNING 通知を出す
        {
            _notifyShareSpaceConsumptionInfo = true; // 一回だけにする
            var n = Math.Round(ShareSpaceConsumptionRateLimit * 100);
            var info = new DbInfoEventArg() { ActionType = DbInfoStatusActionType.OpenShareManagement, Status = $"接続中の共有スペースは、月間接続時間の{n}％以上を消費しました。" };
            _db.InvokeInfoNotified(info);
        }
    }

    /// <summary>全コマンドの最初に呼び出してログインする 一定期間で切れた場合は再ログインも行う</summary>
    public async Task<DbApiResult> LoginIfNeedAsync(bool withRestart)
    {
        // The whole check-then-login runs inside the serial scope. A second concurrent caller then
        // sees the session the first one created and returns success without logging in again.
        using (BeginLogin())
        {
            if (_sessionInfo != null)
            {
                // An expired session is logged out without adding access time before the new login
                // below.
                if (_sessionInfo.ShouldDisconnect(_sessionTimeout))
                {
                    await LogoutInternalAsync(false);
                    SessionDisconnected(this, EventArgs.Empty);
                }
                else
                {
                    return DbApiResult.Success(null);
                }
            }
            var result = await LoginInternalAsync().ConfigureAwait(true);
            if (result.HasError) { return result; }
            // withRestart also resubscribes to the message topic. If that fails, the fresh session
            // is dropped, so callers never keep a session that receives no messages.
            if (withRestart)
            {
                if (!await RestartMessageAsync().ConfigureAwait(true))
                {
                    await LogoutInternalAsync(false); // ログインしたけど再起動できないとおかしいのでログアウトする
                    return DbApiResult.Fail("接続に失敗しました。", false);
                }
            }
            return DbApiResult.Success(null);
        }
    }

    /// <summary>再ログイン</summary>
    public async Task<DbApiResult> ReLoginAsync()
    {
        using (BeginLogin())
        {
            // Unlike the expiry path, the old session's elapsed time is reported to the server on
            // this logout.
            await LogoutInternalAsync(true);
            var result = await LoginInternalAsync().ConfigureAwait(true);
            if (result.HasError) { return result; }
            if (!await RestartMessageAsync()) // 共有スペースからダウンロード以外は再起動させる
            {
                await LogoutInternalAsync(false); // ログインしたけど再起動できないとおかしいのでログアウトする
                return DbApiResult.Fail("接続に失敗しました。", false);
            }
            return DbApiResult.Success(null);
        }
    }

    /// <summary>API エラーにならないで false を返すのは通信失敗等</summary>
    private async Task<DbApiResult> LoginInternalAsync()
    {
        // Checked first so an offline machine fails fast instead of waiting on network calls.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return DbApiResult.Fail("インターネット接続が無効です。", false); // ネット断でブロックしないよう、ここで先に弾くようにしておく
        }
        // If the fetch returns no terminal, the field stays null and the next login tries again.
        if (_secureTerminal == null)
        {
            var stResult = await _netHelper.GetSecureTerminalAsync().ConfigureAwait(true);
            _secureTerminal = stResult.SecureTerminal;
            if (_secureTerminal == null)
            {
                return DbApiResult.Fail(stResult.ErrorMessage, false);
            }
        }
        var st = _secureTerminal;
        // Credentials are built with offset 0 first. ClientDbRecordsMax comes from the database's
        // record restriction.
        var request = new DbLoginRequest
        {
            Credentials = st.GetCredentials(0),
            Terminal = st.GetTerminalId().Id,
            Db = GetDbId().Value,
            ClientDbRecordsMax = _db.Restriction.TotalRecordCount,
            UserLogin = UserLoginContent,
            LoginType = GetLoginType(),
            AllowMultipleLogins = _allowMultipleLogins,
        };
        var response = await PostAsync<DbLoginResponse, DbLoginRequest>("Login", request).ConfigureAwait(true);
        // A non-zero ReTicks asks for credentials regenerated at that tick offset. There is
        // exactly one retry, and a null response skips it.
        if (response != null && response.ReTicks != 0) // 若干すれてたら補正して再試行
        {
            request.Credentials = _secureTerminal.GetCredentials(response.ReTicks);
            response = await PostAsync<DbLoginResponse, DbLoginRequest>("Login", request).ConfigureAwait(true);
        }

        var r = DbApiResult.FromResponse(response);
        if (!r.HasError)
        {
            // Runs only on success, so a failed login never reports a share-space result.
            _shareSpaceResultAction?.Invoke(response.SpaceResult);
            var session = new SessionInfo(response.Session, response.SessionPass, response.MinConnectionTimeSec, response.AccessTimeLimitHours)
            {
                AccessBlobUri = response.AccessBlobUri,
            };
            session.SetTopicSubscription(response.DbTopic); // カスタム用
            // The server's timeout replaces the local default, so 600 seconds becomes 10 minutes
            // for later ShouldDisconnect checks.
            _sessionTimeout = TimeSpan.FromSeconds(response.SessionTimeoutSec);
            SetSession(session);
            CheckAccessTimeStatus(response.TotalAccessTimeSec, session.AccessTimeLimitSec);
        }
        return r;
    }

    /// <summary>共有スペースからダウンロード専用はサーバに即刻切断された時のために Restart させる。originalDbApp,export からダウンしてくる時は仕様的にサーバは切断しないので、ダウンロードフラグで判定はしない</summary>
    private DbLoginType GetLoginType() => (DbDownloading) ? DbLoginType.Download : DbLoginType.Normal;

    /// <summary>
    /// Uses PostAsync, so it needs the current session and returns false without one.
    /// </summary>
    private async Task<bool> UpdateTopicSubscriptionAsync(SessionInfo info)
    {
        var request = new DbRequest();
        var response = await PostAsync<TopicInfoResponse, DbRequest>("GetTopicInfo", request).ConfigureAwait(true);
        if (response == null || response.HasError) { return false; }
        info.SetTopicSubscription(response.DbTopic);
        return true;
    }

    public bool ShouldRestart() => ShouldRestartInternal(_sessionInfo);

    /// <summary>
    /// True only when a session exists and its topic subscription expiry, compared with local time,
    /// is already past.
    /// </summary>
    private static bool ShouldRestartInternal(SessionInfo info)
    {
        if (info == null) { return false; }
        if (info.TopicSubscriptionLimit < DateTime.Now) { return true; }
        return false;
    }

    /// <summary>
    /// The session's current receiver is closed before resubscribing. If no new receiver is
    /// obtained, the session is cleared entirely, so callers see a logged-out state.
    /// </summary>
    public async Task<bool> RestartMessageAsync()
    {
        var info = _sessionInfo;
        if (info == null) { return false; }
        info.Close();
        var receiver = await RestartMessageAsyncInternal(info);
        if (receiver == null) { SetSession(null); return false; }
        info.SetMessageReceiver(receiver);
        return true;
    }

    private async Task<IMessageReceiver> RestartMessageAsyncInternal(SessionInfo info)
    {
        if (ShouldRestartInternal(info))
        {
            // An expired subscription is refreshed from the server first. If the refresh fails, no
            // receiver is created.
            if (!await UpdateTopicSubscriptionAsync(info)) { return null; } // 購読対象の topic が古いなら更新
        }
        var topicSubscriptionContent = info.TopicSubscription;
        if (topicSubscriptionContent == null) { return null; }
        // The id is captured at subscription time. The handler then drops messages once the
        // session's id differs.
        var sessionId = info.SessionId;

        var receiver = await _netHelper.TopicOnMessageAsync(topicSubscriptionContent, (data, properties, messageInfo) =>
        {
            var funcVer = GetDbFunctionVersion(properties); // これは常に来る
            var eventName = GetEventName(properties);       // これはカスタム処理が流れてきたときだけ来る
            if (sessionId != info.SessionId) { return; }    // クローズしている最中に来る分は無視 ("closing") がおおい
            MessageReceived(this, new DbMessageEventArgs(funcVer, eventName, data, messageInfo));
        });
        if (receiver == null) { return null; }
        return receiver;
    }

    private static VersionInfo GetDbFunctionVersion(IDictionary<string, object> properties)
    {
        // A missing key leaves obj null, and that null is passed to VersionInfo.Parse.
        properties.TryGetValue("DbFuncVer", out var obj);
        return VersionInfo.Parse(obj as string);
    }

    private static string GetEventName(IDictionary<string, object> properties)
    {
        // A missing or non-string value yields null.
        properties.TryGetValue("DbEvent", out var obj);
        return obj as string;
    }

    public void Logout(bool addAccessTime) // WPF 以外で .Wait() は使わない
    {
        // Runs the async logout on the thread pool and blocks until it finishes.
        Task.Run(async () => { await LogoutAsync(addAccessTime); }).Wait();
    }

    public async Task LogoutAsync(bool addAccessTime)
    {
        using (BeginLogin())
        {
            await LogoutInternalAsync(addAccessTime).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Does not take the serial scope itself; callers that already hold it use this directly.
    /// </summary>
    private async Task LogoutInternalAsync(bool addAccessTime)
    {
        var info = _sessionInfo;
        if (info == null) { return; }
        // The delta is read before Close, so it covers time up to this logout.
        var delta = addAccessTime ? info.GetAliveTimeDelta().TotalSeconds : 0;
        info.Close();
        // Network failures and exceptions from the Logout call are swallowed. The finally block
        // clears the session in every case.
        try
        {
            if (NetworkInterface.GetIsNetworkAvailable()) // offline 除外
            {
                var request = new DbLogoutRequest { AccessTimeDeltaSec = delta };
                await PostAsync<DbResponse, DbLogoutRequest>("Logout", request).ConfigureAwait(true);
            }
        }
        catch (Exception) { }
        finally
        {
            SetSession(null);
        }
    }

    /// <summary>
    /// Logs in without resubscribing to messages. If the session has vanished after the first
    /// AgeCheck, it logs in again and returns the retried response directly.
    /// </summary>
    public async Task<AgeCheckResponse> AgeCheckAsync(long dbAge, long settingAge, AgeCheckOption option)
    {
        var result = await LoginIfNeedAsync(false).ConfigureAwait(true);
        if (result.HasError) { return AgeCheckResponse.Fail(result.OrgErrorMsg ?? result.Error, result.IsFatal, result.IsDbDeleted, result.IsRestoration, result.ResponseOption); }
        var request = new AgeCheckRequest { DbAge = dbAge, SettingAge = settingAge, Option = option };
        var response = await PostAsync<AgeCheckResponse, AgeCheckRequest>("AgeCheck", request).ConfigureAwait(true);
        if (_sessionInfo == null)
        {   // ログインしていない時の年齢チェックは再試行する(LoginIfNeedAsyncの中でロックしているので、二重ログインにはならない) 
            result = await LoginIfNeedAsync(false).ConfigureAwait(true);
            if (result.HasError) { return AgeCheckResponse.Fail(result.OrgErrorMsg ?? result.Error, result.IsFatal, result.IsDbDeleted, result.IsRestoration, result.ResponseOption); }  // 接続失敗
            return await PostAsync<AgeCheckResponse, AgeCheckRequest>("AgeCheck", request).ConfigureAwait(true); // 最初の通信後にサーバ順番変わると失敗するが、一応再試行
        }
        return response;
    }

    public async Task<LockResult> EditLockAsync(long dbAge, long settingAge, LockInfo lockInfo)
    {
        // Logs in with a message restart. Login errors, a null response and server errors are each
        // turned into a LockResult error with its own prefix.
        var result = await LoginIfNeedAsync(true).ConfigureAwait(true);
        if (result.HasError)
        {
            return LockResult.Error("編集出来ません。" + result.Error);
        }
        var request = new EditLockRequest
        {
            Age = dbAge,
            SettingAge = settingAge,
            Lock = lockInfo.FillContent(new LockInfoWebContent()),
        };
        var response = await PostAsync<EditLockResponse, EditLockRequest>("EditLock", request).ConfigureAwait(false);
        if (response == null) { return LockResult.Error("通信エラーです。しばらくしてから再度変更して下さい。"); }
        if (response.HasError) { return LockResult.Error("ロックに失敗しました。" + response.Error); }
        return LockResult.FromResponse(response);
    }

    public async Task EditUnlockAsync(EditLockNo[] serverLockNos)
    {
        // A no-op for null or empty lock numbers, or when there is no session. The server's
        // response is discarded.
        if (serverLockNos == null || serverLockNos.Length == 0) { return; }
        if (_sessionInfo == null) { return; }
        var request = new EditUnlockRequest
        {
            LockNos = serverLockNos.Select(no => no.Number).ToArray(),
        };
        await PostAsync<DbResponse, EditUnlockRequest>("EditUnlock", request).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns CommittingData carrying either inline Bytes or an uploaded FileName. It returns null
    /// on failure, with the reason stored in transaction.CommitErrorMessage.
    /// </summary>
    public async Task<CommittingData> UploadTransactionAsync(IImplTransaction transaction, CommittingData committingData)
    {
        var hasMutableData = transaction.HasMutableData();            // ブロック等の編集有りか
        // Returns early only when there is no mutable data and a previous committingData also had
        // none. A null committingData still goes on to serialize.
        if (!hasMutableData && committingData?.HasMutableData == false) { return committingData; } // 変更ファイル無しを確認して良く使う(FastCalc再計算等で変更内容なし)
        // The name comes from local clock ticks, so each attempt uploads under a new blob name.
        var blobName = $"{DateTime.Now.Ticks}.bin";                    // ファイル名
        var path = GetTempFilePath(blobName);                          // フルパス
        try
        {
            // On a retry, the blob from the previous attempt is removed before a new one is made.
            // A null FileName deletes nothing.
            await DeleteUploadedFile(committingData?.FileName);        // リトライの場合は前回ファイルを削除
            using (var writer = DbStream.GetTransactionWriter(path))   // シリアライズ
            using (transaction.Db.BeginAccessLock()) { transaction.WriteContent(writer); }
            var fileInfo = new FileInfo(path);                         // シリアライズファイル(配列の場合は out of memory が出る)
            // Example: a 9000-byte file is read back and sent inline, while a 20000-byte file is
            // uploaded.
            if (fileInfo.Length <= CommitRequestDataMax)               // ファイルサイズが小さい場合は BASE64 変換して、Commit の通信で渡す
            {
                var bytes = File.ReadAllBytes(path);
                return new CommittingData(hasMutableData) { Bytes = bytes };
            }
            // ファイルサイズが大きい場合は一端ファイルアップロードしておいて、その後 Commit を実行する(長さチェックエラー対策)
            if (_sessionInfo == null)
            {
                transaction.CommitErrorMessage = "接続が切断しているため、更新データがアップロード出来ません。";
                return null;
            }
            await UploadFromFileAsync(blobName, path).ConfigureAwait(true);
            return new CommittingData(hasMutableData) { FileName = blobName };
        }
        catch (NetHelperException)
        {
            transaction.CommitErrorMessage = "更新データのアップロードに失敗しました。";
            return null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            transaction.CommitErrorMessage = "一時ファイル作成失敗 (" + path + ")"; // 空き領域、アクセス権限等
            return null;
        }
        catch (Exception le)
        {
            StaticLog.Error($"{"更新処理に失敗しました。"} ({_db?.ShareDbId})", le);
            transaction.CommitErrorMessage = "更新処理に失敗しました。";
            return null;
        }
        finally
        {
            // The temp file is deleted on every path, including the inline case after its bytes
            // were read.
            FileUtility.SafeDeleteFile(path);
        }
    }

    private async Task UploadFromFileAsync(string blobName, string path)
    {
        await UploadCommonAsync(blobName, containerUri => _netHelper.UploadFromFileAsync(containerUri, blobName, path));
    }

    private async Task UploadFromByteArrayAsync(string blobName, byte[] bytes)
    {
        await UploadCommonAsync(blobName, containerUri => _netHelper.UploadFromByteArrayAsync(containerUri, blobName, bytes));
    }

    /// <summary>
    /// Uses the cached container URI, or fetches one. After an AccessError on the first pass, the
    /// cache is cleared so the second pass fetches a new URI. Any other failure, or a second
    /// AccessError, propagates.
    /// </summary>
    private async Task UploadCommonAsync(string blobName, Func<string, Task> func)
    {
        for (var i = 0; i < 2; i++) // accessBlobUri 取得し直しての再試行対応の為 2 回まで
        {
            await RenewUploadContainerUri();
            try
            {
                var r = _sessionInfo?.UploadContainerUri;
                // Thrown as Unknown, so the AccessError filter below does not retry it.
                if (r == null) { throw new NetHelperException(NetHelperException.ErrorCause.Unknown, "UploadContainerUri がない"); }
                await func(r);
                break;
            }
            catch (NetHelperException e) when (i == 0 && e.Cause == NetHelperException.ErrorCause.AccessError)
            {
                if (_sessionInfo != null) { _sessionInfo.UploadContainerUri = null; }
                continue;
            }
        }
    }

    /// <summary>
    /// Reuses a cached URI. Otherwise it asks the server and throws NetHelperException when the
    /// response is missing or an error, which includes the no-session case.
    /// </summary>
    private async Task RenewUploadContainerUri()
    {
        var c = _sessionInfo?.UploadContainerUri;
        if (c != null) { return; }
        var request = new DbRequest();
        var response = await PostAsync<GetUploadUriResponse, DbRequest>("GetUploadUri", request).ConfigureAwait(true);
        if (response == null || response.HasError) { throw new NetHelperException(NetHelperException.ErrorCause.Unknown, "UploadUri取得失敗。" + response?.Error); }
        if (_sessionInfo != null)
        {
            _sessionInfo.UploadContainerUri = response.UploadContainerUri;
        }
    }

    /// <summary>
    /// A single attempt with no URI renewal or retry. All exceptions are swallowed.
    /// </summary>
    public async Task SafeDeleteUploadedFile(string blobName)
    {
        try
        {
            await DeleteUploadedFileInternal(blobName).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Same renew-and-retry-once-on-AccessError pattern as UploadCommonAsync.
    /// </summary>
    private async Task DeleteUploadedFile(string blobName)
    {
        for (var i = 0; i < 2; i++) // accessBlobUri 取得し直しての再試行対応の為 2 回まで
        {
            await RenewUploadContainerUri();
            try
            {
                await DeleteUploadedFileInternal(blobName);
                break;
            }
            catch (NetHelperException e) when (i == 0 && e.Cause == NetHelperException.ErrorCause.AccessError)
            {
                if (_sessionInfo != null) { _sessionInfo.UploadContainerUri = null; }
                continue;
            }
        }
    }

    private async Task DeleteUploadedFileInternal(string blobName)
    {
        // An empty name or a missing session deletes nothing.
        if (string.IsNullOrEmpty(blobName)) { return; }
        var info = _sessionInfo;
        if (info == null) { return; }
        await _netHelper.DeleteBlobAsync(info.UploadContainerUri, blobName).ConfigureAwait(false);
    }

    public void DownloadToFile(string containerUri, string blobName, string path)
    {
        _netHelper.DownloadToFile(containerUri, blobName, path);
    }

    /// <summary>
    /// Needs a session. serverLockNos and committingData are dereferenced, so neither may be null.
    /// Exactly one of Bytes or FileName is set by UploadTransactionAsync.
    /// </summary>
    public async Task<CommitResponse> CommitAsync(long age, long settingAge, EditLockNo[] serverLockNos, CommittingData committingData)
    {
        if (_sessionInfo == null) { return CommitResponse.Fail("接続が切断しています。"); }
        var request = new CommitRequest
        {
            Age = age,
            SettingAge = settingAge,
            LockNos = serverLockNos.Select(no => no.Number).ToArray(),
            CommittingFileName = committingData.FileName,
        };
        request.SetCommittingBytes(committingData.Bytes);
        var response = await PostAsync<CommitResponse, CommitRequest>("Commit", request).ConfigureAwait(true);
        return response;
    }

    public async Task<DbApiResult> SendCustomDataAsync<T>(string customEventName, T data) where T : class
    {
        var result = await LoginIfNeedAsync(true).ConfigureAwait(true);
        if (result.HasError) { return result; }
        // The payload is serialized to JSON bytes with JsonUtility.NetSerialize before sending.
        var request = new SendCustomDataRequest { CustomEventName = customEventName, Bytes = JsonUtility.NetSerialize(data, true) };
        var response = await PostAsync<DbResponse, SendCustomDataRequest>("SendCustomData", request).ConfigureAwait(false);
        return DbApiResult.FromResponse(response);
    }

    public async Task<DbApiResult> SendShareSettingAsync(DbSettingContent setting, long shareSettingAge, long dbAge)
    {
        var result = await LoginIfNeedAsync(true).ConfigureAwait(true);
        if (result.HasError) { return result; }
        var request = new SendShareSettingRequest { DbAge = dbAge, SettingAge = shareSettingAge, Setting = setting };
        var response = await PostAsync<SendShareSettingResponse, SendShareSettingRequest>("SendShareSetting", request).ConfigureAwait(false);
        // SettingAge and IsOldRequestAge are passed as null when there is no response.
        return DbApiResult.FromResponse(response, response?.SettingAge, response?.IsOldRequestAge);
    }

    public async Task<DbApiResult> SetHistoryEnableAsync()
    {
        var result = await LoginIfNeedAsync(true).ConfigureAwait(true);
        if (result.HasError) { return result; }
        var request = new DbRequest();
        var response = await PostAsync<DbResponse, DbRequest>("SetHistoryEnable", request).ConfigureAwait(false); // 結果処理は関数呼び出し側でする
        return DbApiResult.FromResponse(response);
    }

    /// <summary>
    /// Logs in, uploads the bytes as a blob named category-UTC ticks, then registers that blob. It
    /// returns the server's DataId, and each failure is rethrown as NetworkException.
    /// </summary>
    public async Task<long> AddBinaryDataAsync(string categoryName, byte[] bytes)
    {
        var result = await LoginIfNeedAsync(true).ConfigureAwait(false);
        if (result.HasError) { throw new NetworkException("通信エラーです。", result.OrgErrorMsg ?? result.Error); }
        var blobName = $"{categoryName}-{DateTime.UtcNow.Ticks}.bin";
        try
        {
            await UploadFromByteArrayAsync(blobName, bytes).ConfigureAwait(false);
        }
        catch (NetHelperException e)
        {
            throw new NetworkException("通信エラーです。", e.Message);
        }
        var request = new BinaryDataRequest { Operation = BinaryDataOperation.StoreData, CategoryName = categoryName, BlobName = blobName };
        var response = await PostAsync<BinaryDataResponse, BinaryDataRequest>("OperateBinaryData", request).ConfigureAwait(false);
        var r = DbApiResult.FromResponse(response);
        if (r.HasError) { throw new NetworkException("通信エラーです。", r.OrgErrorMsg ?? r.Error); }
        return response.DataId;
    }

    public async Task<byte[]> GetBinaryDataAsync(string categoryName, long id)
    {
        // No login step here: without an existing session, PostAsync returns null instead of
        // calling the server.
        var request = new BinaryDataRequest { Operation = BinaryDataOperation.GetBlobName, CategoryName = categoryName, DataId = id };
        var response = await PostAsync<BinaryDataResponse, BinaryDataRequest>("OperateBinaryData", request).ConfigureAwait(false);
        var r = DbApiResult.FromResponse(response);
        if (r.HasError) { throw new NetworkException("通信エラーです。", r.OrgErrorMsg ?? r.Error); }
        try
        {
            return await _netHelper.DownloadBytesAsync(response.DataContainerUri, response.BlobName).ConfigureAwait(false);
        }
        catch (NetHelperException e)
        {
            throw new NetworkException("通信エラーです。", e.Message);
        }
    }

    /// <summary>
    /// Calls the API directly rather than through PostAsync, so no session fields are attached and
    /// no login is needed.
    /// </summary>
    public async Task<DateTime> GetUtcNow()
    {
        var url = await _netHelper.GetShareDbApiUrlAsync().ConfigureAwait(false);
        if (url == null) { throw new NetworkException("現時刻が取得出来ません。接続先エラーです。"); }
        // The command name is appended by plain concatenation, as in PostAsync.
        var uri = new Uri(url + "GetNow");
        var request = new NowRequest();
        var response = await _netHelper.ApiPostAsync<NowResponse, NowRequest>(uri, request, true).ConfigureAwait(false);
        var result = response?.GetUtcNow();
        if (result == null) { throw new NetworkException("現時刻が取得出来ません。通信エラーです。"); }
        return result.Value;
    }

    /// <summary>
    /// Returns null, without calling the server, when there is no session and the command is not
    /// Login, or when no API URL is available.
    /// </summary>
    private async Task<TResponse> PostAsync<TResponse, TRequest>(string command, TRequest request, [CallerMemberName]string method = null) where TResponse : DbResponse, new()
                                                                                                                                          where TRequest : DbRequest
    {
        var info = _sessionInfo;
        if (info != null)
        {
            request.Session = info.SessionId;
            request.SessionPass = info.SessionPass;
        }
        else if (command != "Login")
        {
            return null; // 未接続時は何もしない（ログイン処理はSessionがnullでも通して良い）
        }
        var url = await _netHelper.GetShareDbApiUrlAsync().ConfigureAwait(false);
        if (url == null)
        {
            return null;
        }
        var uri = new Uri(url + command);
        var response = await _netHelper.ApiPostAsync<TResponse, TRequest>(uri, request, true).ConfigureAwait(false);
        // Only an explicit false clears the session, not a null response. SessionDisconnected is
        // raised only if a session was actually cleared.
        if (response?.IsValidSession == false)
        {
            var session = _sessionInfo;
            session?.Close();
            SetSession(null);
            if (session != null) { SessionDisconnected(this, EventArgs.Empty); }
        }
        return response;
    }

    /// <summary>
    /// The Conditional attribute drops calls to this method outside DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void DumpError(DbResponse response, string method)
    {
        if (response != null)
        {
            if (response.HasError)
            {
                var e = string.IsNullOrEmpty(response.ErrorDetail) ? "" : "\n<詳細>" + response.ErrorDetail;

                var message = response.Error + e;

            }
        }
    }

}
