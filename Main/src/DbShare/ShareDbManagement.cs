/*
 * Drives a share-space web API from the desktop app: it reads space info and free space, joins
 * this PC to a space, uploads the open database, downloads a shared database into a local file,
 * and handles login checks, PC tokens and password recovery. Most server calls go through
 * RunCommand, which hands the response to ProcessResponse. ProcessResponse stores any returned
 * space list in AppData and raises ResultReceived. It turns a missing response or a server error
 * into ErrorOccurred and a null return, so callers test for null rather than catching exceptions.
 * An upload first serialises the database into a temp file under its access lock, then fetches an
 * upload URL, sends the file and registers it. A download locks the target file, checks the user's
 * login, builds a MainContainer, and blocks behind a WaitingDialog while DownloadData waits on a
 * monitor for the connection to finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonData;
using DataStructure;
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Serialization;
using DataStructure.Util;
using InfoBase;
using Main.Data;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using WebApiCommon;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare
{
    /// <summary>
    /// SpaceApiを利用してSpace＆DBを管理する
    /// </summary>
    public class ShareDbManagement
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly Logger Log = Logger.Get(nameof(ShareDbManagement));

        /// <summary>
        /// Passed to every dialog this class opens.
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Built on NetHelper in the constructor; it also supplies TempDir, where UploadDb writes
        /// its temporary file.
        /// </summary>
        private readonly ShareSpaceApiHelper _apiHelper;

        /// <summary>
        /// ネットライブラリヘルパー
        /// </summary>
        public INetHelper NetHelper { get; }

        /// <summary>
        /// 結果が得られた時に発生
        /// </summary>
        public event EventHandler<ShareSpaceResultEventArgs> ResultReceived; 

        /// <summary>
        /// エラーが発生した時に発生
        /// </summary>
        public event EventHandler<MessageEventArgs> ErrorOccurred;

        /// <summary>
        /// Each instance creates its own NetHelper, and the API helper uses that same instance.
        /// </summary>
        public ShareDbManagement(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;

            NetHelper = new Main.Net.NetHelper();
            _apiHelper = new ShareSpaceApiHelper(NetHelper);
        }

        /// <summary>
        /// 空き容量を取得
        /// </summary>
        /// <param name="spaceName"></param>
        /// <returns></returns>
        public async Task<ShareSpaceResponse> GetFreeSpace(string spaceName)
        {
            // The space is named in TargetName rather than given by id; a null result means
            // ErrorOccurred has already been raised.
            var request = new ShareSpaceRequest {TargetName = spaceName};

            return await RunCommand("GetFreeSpace", request);
        }

        /// <summary>
        /// 共有スペースに参加
        /// </summary>
        /// <param name="ownerWindow"></param>
        /// <param name="shareSpaceInfo"></param>
        /// <param name="isPro"></param>
        /// <param name="terminalInfos"></param>
        /// <returns></returns>
        public async Task<ShareSpaceResponse> EnterPcToShareSpace(Window ownerWindow, ShareSpaceInfoItem shareSpaceInfo, bool isPro, SelectingTerminalInfo[] terminalInfos)
        {
            // The dialog collects either a PC token or a terminal id; closing it without
            // confirming returns null and raises no error.
            var inputWindow = new EnterShareSpaceWindow(_uiGlobal, isPro, terminalInfos)
            {
                Owner = ownerWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShareSpaceName = shareSpaceInfo.Name
            };

            // ShowDialog returns bool?, so a null result is treated like false (cancelled).
            if (!inputWindow.ShowDialog().GetValueOrDefault())
            {
                return null;
            }

            // A PC token takes priority; the terminal id is only tried when no token was entered.
            if (!string.IsNullOrEmpty(inputWindow.PcToken))
            {
                // SpaceId.Value is read without a check, so shareSpaceInfo must carry a space id.
                var pcRequest = new ShareSpaceRequest {TargetSpace = shareSpaceInfo.SpaceId.Value, Token = inputWindow.PcToken};
                var pcResult = await _apiHelper.RunAsync("JoinByPcToken", pcRequest);

                return ProcessResponse(pcResult, pcRequest);
            }

            if (!inputWindow.TerminalId.IsEmpty)
            {
                var tidRequest = new ShareSpaceRequest {TargetSpace = shareSpaceInfo.SpaceId.Value, TargetTerminal = inputWindow.TerminalId.Id};
                var tidResult = await _apiHelper.RunAsync("JoinByTerminalId", tidRequest);

                return ProcessResponse(tidResult, tidRequest);
            }

            // The dialog was confirmed but gave neither a token nor a terminal id; the result is
            // null with no ErrorOccurred.
            return null;
        }

        /// <summary>
        /// 共有ＤＢにアップロード
        /// </summary>
        /// <param name="db"></param>
        /// <param name="settings"></param>
        /// <param name="binaryDataInfo"></param>
        /// <param name="spaceId"></param>
        /// <param name="dbName"></param>
        /// <returns>注：成功かどうかは、ErrorReceivedイベントを確認する</returns>
        public async Task<ShareSpaceResponse> UploadDb(IDatabase db, DbSettingContent[] settings, BinaryDataInfo binaryDataInfo, SpaceId spaceId, string dbName)
        {
            // Both are declared outside the try so that the finally block can remove the local
            // temp file and, unless registration succeeded, the uploaded blob.
            string newFilePath = null;
            WorkFile workFile = null;
            long age;
            try
            {
                using (db.BeginAccessLock())
                {
                    // The age read here is later sent as DbAge, so it describes the same state as
                    // the content written below.
                    age = db.Age;  //uploadはアクセスロック後に行う必要がある

                    // Every table and value list of the database is added to the upload
                    // transaction, so the file holds the whole database.
                    var trans = db.CreateTransaction();
                    trans.SetupUpload(db);
                    foreach (var table in db.GetTables())
                    {
                        trans.AssignedAddingTable(table);
                    }

                    foreach (var valueList in db.GetValueLists())
                    {
                        trans.AssignedAddingValueList(valueList.Id, valueList.Data);
                    }

                    try
                    {
                        // The name comes from the current tick count, e.g.
                        // "638000000000000000.bin", inside the helper's TempDir.
                        var fileName = $"{DateTime.Now.Ticks}.bin";
                        newFilePath = Path.Combine(_apiHelper.TempDir, fileName);
                        // Binary data is written after the transaction content into the same file,
                        // and the writer is closed before the access lock is released.
                        using (var writer = DbStream.GetTransactionWriter(newFilePath))
                        {
                            trans.WriteContent(writer);

                            await binaryDataInfo.WriteData(db, writer);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Returning from inside the using blocks releases the lock; the finally
                        // block deletes any partly written file.
                        InvokeErrorOccurred($"送信データの作成に失敗しました。({newFilePath})");

                        return null;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with its exception, and the user only sees
                        // the generic message.
                        App.WriteErrorLog("送信データ処理に失敗しました。", ex);
                        InvokeErrorOccurred("送信データ処理に失敗しました。");

                        return null;
                    }
                }

                // This runs after the access lock is released, so the network round-trips below do
                // not hold the database lock.
                workFile = await GetUploadFileUri();
                // A null here has already been reported through RunCommand and ProcessResponse;
                // the finally block still removes the temp file.
                if (workFile == null)
                {
                    return null;
                }

                // The upload itself does not go through ProcessResponse, so its failure is
                // reported here.
                var success = await _apiHelper.UploadFromFileAsync(workFile.Uri, newFilePath);
                if (!success)
                {
                    InvokeErrorOccurred("データ転送に失敗しました。");

                    return null;
                }

                // Registration sends the name, the age captured under the lock, the share settings
                // and the database's unique properties.
                var dbInfo = new DbInfoContent
                {
                    DbName       = dbName,
                    DbAge        = age,
                    ShareSettings = new DbSettingsContent {Settings = settings},
                    UniqueProperties = db.GetUniqueProperties()
                };

                var response = await _apiHelper.RegisterDbAsync(workFile.Name, dbInfo, spaceId);

                // The request is null, so ProcessResponse records no login results from it.
                var result = ProcessResponse(response, null);
                if (result != null)
                {
                    // After a successful registration the blob belongs to the registered database,
                    // so clearing workFile keeps the finally block from deleting it.
                    workFile = null;
                }

                return result;
            }
            finally
            {
                // The local temp file is removed on every path, success included.
                FileUtility.SafeDeleteFile(newFilePath);
                if (workFile != null)
                {
                    // Reached only when the upload or the registration failed after an upload URL
                    // was obtained.
                    await _apiHelper.SafeDeleteBlobAsync(workFile.Uri);
                    workFile = null;
                }
            }
        }

        /// <summary>
        /// アップロード用のURLを取得
        /// </summary>
        /// <returns></returns>
        private async Task<WorkFile> GetUploadFileUri()
        {
            // Runs with no request; a null WorkFile means the call failed and the error has
            // already been raised.
            var response = await RunCommand("GetUploadFileUri");

            return response?.WorkFile;
        }

        /// <summary>
        /// 現在開いている表示名を取得する
        /// </summary>
        /// <returns></returns>
        public string GetCurrentDbName()
        {
            // In demo mode the name comes from the demo type; otherwise it is the real name of the
            // open database.
            string dbName = AppData.IsDemo ? NameAttribute.GetName(AppData.DemoType) : AppData.GetCurrentRealDbName();
            if (string.IsNullOrEmpty(dbName))
            {
                // Used when no name is available, so callers always get a non-empty string.
                dbName = "共有データ";  // ダミー名
            }

            return dbName;
        }

        /// <summary>
        /// ＤＢを削除（ゴミ箱に入れる）
        /// </summary>
        /// <param name="dbId"></param>
        public async Task<ShareSpaceResponse> DeleteDb(DbId dbId)
        {
            // The database is addressed by id only; the result is null on failure, as in
            // RunCommand.
            var request = new ShareSpaceRequest {TargetDb = dbId.Value};

            return await RunCommand("DeleteDb", request);
        }

        /// <summary>
        /// DBをダウンロード
        /// </summary>
        /// <param name="dbId"></param>
        /// <param name="settingPath"></param>
        /// <param name="restriction"></param>
        /// <param name="splitter"></param>
        /// <param name="maxAgesInfo"></param>
        /// <param name="parentWindow"></param>
        /// <returns></returns>
        public bool DownloadDb(DbId dbId, string settingPath, Restriction restriction, TelNoSplitter splitter, AgesInfo maxAgesInfo, Window parentWindow)
        {
            // A path with no directory part is rejected before anything is created on disk.
            var dir = Path.GetDirectoryName(settingPath);
            if (string.IsNullOrEmpty(dir))
            {
                InvokeErrorOccurred($"ダウンロード先が不正です：{settingPath}");

                return false;
            }

            var name = Path.GetFileNameWithoutExtension(settingPath);

            // For example, "C:\data\shop.xml" gives the folder "C:\data\shop_files", which sits
            // beside the setting file.
            var subDir = Path.Combine(dir, name + "_files");    // ファイル名に対応したサブフォルダを作る

            // フォルダ作成
            if (!RenewSubDir(subDir))
            {
                InvokeErrorOccurred($"フォルダの作成に失敗しました：{subDir}");

                return false;
            }

            // Note the argument order: the internal method takes parentWindow before maxAgesInfo.
            var success = DownloadDbInternal(dbId, settingPath, restriction, splitter, parentWindow, maxAgesInfo);
            if (!success)
            {
                // 成功しなかったら、フォルダ削除
                FileUtility.SafeDeleteDirectory(subDir);
            }

            // On failure the error has already been raised, either here or further down the call
            // chain.
            return success;
        }

        /// <summary>
        /// Holds a DataFileLock on the setting path for the whole download and for the write of the
        /// setting file, and turns serialization and restriction exceptions into ErrorOccurred.
        /// </summary>
        private bool DownloadDbInternal(DbId dbId, string settingPath, Restriction restriction, TelNoSplitter splitter, Window parentWindow, AgesInfo maxAgesInfo)
        {


            using (var dataFileLock = new DataFileLock(settingPath, false, false, true))
            {
                if (!dataFileLock.IsSuccess)
                {
                    // BasePath is reported rather than settingPath, since the lock decides which
                    // path it prepares.
                    InvokeErrorOccurred($"ファイルの準備に失敗しました：{dataFileLock.BasePath}");

                    return false;
                }

                try
                {
                    // A false result has already been handled further down: either the login check
                    // failed or an error was raised.
                    if (!CreateAndDownloadData(dataFileLock, restriction, splitter, dbId, parentWindow, maxAgesInfo))
                    {
                        return false;
                    }
                }
                catch (SerializingException serError)
                {
                    // Serialization failures are logged with the database id and path; the user
                    // sees a shorter message.
                    App.WriteErrorLog($"download db error: {dbId}, {settingPath}", serError);

                    InvokeErrorOccurred("データベースの保存に失敗しました。");

                    return false;
                }
                catch (RestrictionException resError)
                {
                    // The restriction's own message is appended so the user sees why the download
                    // is refused.
                    InvokeErrorOccurred("データベースがダウンロード出来ません。" + resError.Message);

                    return false;
                }

                // ダウンロード完了したら設定ファイルを作成
                if (!XmlUtility.SaveObject(DbSettingFile.Create(), settingPath))
                {
                    // A setting file that failed to save is removed, and DownloadDb then deletes
                    // the sub folder, so a failed download leaves no partial result.
                    FileUtility.SafeDeleteFile(settingPath);
                    InvokeErrorOccurred($"保存できません：{settingPath}");
                    return false;
                }
            }

            // Reached only when the data was downloaded and the setting file was written, all
            // while the lock was held.
            return true;
        }

        /// <summary>
        /// データ作成とダウンロード
        /// </summary>
        /// <param name="dataFileLock"></param>
        /// <param name="restriction"></param>
        /// <param name="splitter"></param>
        /// <param name="dbId"></param>
        /// <param name="parentWindow"></param>
        /// <param name="maxAgesInfo"></param>
        /// <returns></returns>
        private bool CreateAndDownloadData(DataFileLock dataFileLock, Restriction restriction, TelNoSplitter splitter, DbId dbId, Window parentWindow, AgesInfo maxAgesInfo)
        {
            // ダウンロードの時だけログインチェック
            var loginCheckData = AppData.UserLoginManager.LoginCheck(_uiGlobal, dbId, parentWindow);
            // A failed login returns false without raising ErrorOccurred here, and DownloadDb
            // still removes the sub folder.
            if (loginCheckData.Result != UserControl.UserLoginCheckResult.Success)
            {
                return false;
            }

            using (var checker = new WindowChecker())
            {
                using (var container = new MainContainer(dataFileLock, restriction, splitter, checker, false, dbId, loginCheckData.DbInfo))
                {
                    // The container is prepared and the database saved once before the connection
                    // starts.
                    container.SetupBatch();

                    var db = container.Db;
                    db.Save(true);

                    // The dialog runs DownloadData on a task with a cancel button, and its return
                    // string becomes win.Result.
                    var win = new WaitingDialog
                    {
                        Owner        = parentWindow,
                        RunWithTask  = true,
                        CanCancel    = true,
                        ProgressFunc = progress => DownloadData(container, progress, maxAgesInfo, loginCheckData.LoginContent)
                    };

                    win.ShowDialog();
                    // A null result means success; an empty string means failure without a
                    // message, which is replaced by a generic one; any other text is shown as it
                    // is.
                    var msg = win.Result as string;
                    if (msg != null)
                    {
                        var errorMsg = (msg.Length == 0) ? "ダウンロードに失敗しました。" : msg;

                        InvokeErrorOccurred(errorMsg);
                    }

                    var success = msg == null;

                    if (msg == null)
                    {
                        // 次回保存時にＤＢ作成を行わないようにする。
                        db.ChangeToStandalone();

                        // A second save stores the standalone state after the download.
                        db.Save(true);
                    }

                    return success;
                }
            }
        }

        /// <summary>
        /// サブディレクトリを再作成
        /// </summary>
        /// <param name="subDir"></param>
        /// <returns></returns>
        private static bool RenewSubDir(string subDir)
        {
            // The sub folder is deleted and then created again empty. IO and access errors give
            // false; any other exception reaches the caller.
            try
            {
                FileUtility.Delete(subDir);
                Directory.CreateDirectory(subDir);

                return true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return false;
        }

        /// <summary>
        /// ダウンロードを行う（WaitingDialog にてコールされる）
        /// </summary>
        /// <param name="container"></param>
        /// <param name="progress"></param>
        /// <param name="maxAgesInfo"></param>
        /// <param name="userLoginContent"></param>
        /// <returns></returns>
        private static string DownloadData(MainContainer container, IProgress progress, AgesInfo maxAgesInfo, UserLoginContent userLoginContent)
        {
            // ダウンロード完了まで待つ
            bool running     = true;
            // running is read and written under lockObj; the waiting task below loops on it, and
            // both the error handler and the Finalized status clear it.
            var  lockObj     = new object();
            // null means success, "" means failure with no message, and any other text is the
            // message for the user.
            var  error       = (string) null;

            var db = container.Db;

            // A database error stores its message and releases the wait at once, without waiting
            // for Finalized.
            db.ErrorOccurred += (sender, arg) =>
            {
                error = arg.Message;
                lock(lockObj)
                {
                    running = false;
                    Monitor.PulseAll(lockObj);
                }
            };

            var param = new DbConnectionParam(e =>
            {
                // Initialized means the first download finished; any non-OK status also lands here.
                // Both cases ask the connection to exit, and the Finalized status that follows
                // releases the wait.
                if (e.Status == DbConnectionStatus.Initialized || !e.IsOk)
                {
                    // The restriction check and the loading of binary data run only after a
                    // successful first download.
                    if (e.Status == DbConnectionStatus.Initialized && e.IsOk)
                    {
                        var restriction = container.CheckMainRestriction();
                        if (restriction == null)
                        {
                            // バイナリデータを読み込む
                            Task.Run(async () =>
                            {
                                // The binary data loads inside the callback and the callback
                                // blocks until it is done, so it finishes before the exit request
                                // is set.
                                await container.GetBinaryDataInfo().LoadData(db);
                            }).Wait();
                        }
                        else
                        {
                            // A restriction failure becomes the error text, and the connection is
                            // still asked to exit.
                            error = restriction.Message;
                        }
                    }
                    // For example, a non-OK status with no earlier message gives error = "", which
                    // CreateAndDownloadData shows as the generic download failure.
                    if (!e.IsOk && error == null)
                    {
                        error = "";
                    }

                    e.ExitRequest = true;
                    return;
                }

                if (e.Status == DbConnectionStatus.Progress)
                {
                    // Cancellation is checked on each progress report; it sets a message and asks
                    // the connection to exit.
                    if (progress.IsCanceled)
                    {
                        error = "キャンセルしました。";

                        e.ExitRequest = true;
                        return;
                    }

                    progress.SetValue(e.Progress);
                }
                else if (e.Status == DbConnectionStatus.Finalized)
                {
                    // Finalized is the normal release point after an exit request.
                    lock (lockObj)
                    {
                        running = false;
                        Monitor.PulseAll(lockObj);
                    }
                }
            }, maxAgesInfo, true, userLoginContent);

            // The callback is already in param, so statuses raised during Connect are handled.
            db.Connect(param);

            //データベースが接続完了するまで待つ
            Task.Run(() =>
                     {
                         // The flag is tested in a loop under the lock, so a PulseAll that came
                         // before this Wait still ends the wait, because running is already false.
                         lock(lockObj)
                         {
                             while(running)
                             {
                                 Monitor.Wait(lockObj);
                             }
                         }
                     })
                .Wait();

            // This is the value of WaitingDialog.Result read by CreateAndDownloadData.
            return error;
        }

        /// <summary>
        /// UserLoginチェック
        /// </summary>
        /// <param name="spaceId"></param>
        /// <param name="userLogin"></param>
        public async Task<UserLoginResult> UserLoginCheck(SpaceId spaceId, UserLoginContent userLogin)
        {
            // Checks one set of login details against one space; null means the call failed and
            // ErrorOccurred was raised.
            var request = new ShareSpaceRequest {TargetSpace = spaceId.Value, UserLogins = new[] {userLogin}};
            var response = await RunCommand("UserLoginCheck", request);

            return response?.UserLoginResult;
        }

        /// <summary>
        /// UserLoginチェック
        /// </summary>
        /// <param name="shareDbId"></param>
        /// <param name="userLogins"></param>
        public UserLoginResult UserLoginCheck(DbId shareDbId, UserLoginContent[] userLogins)
        {
            // Synchronous overload for a shared database id with several login entries; it blocks
            // the caller until the server answers.
            var request = new ShareSpaceRequest { TargetDb = shareDbId.Value, UserLogins = userLogins };

            // RunCommand runs on a pool thread here, so ResultReceived and ErrorOccurred handlers
            // may run off the calling thread.
            var task = Task.Run(async () => await RunCommand("UserLoginCheck", request));

            task.Wait();

            return task.Result?.UserLoginResult;
        }

        /// <summary>
        /// 情報取得
        /// </summary>
        public async Task<ShareSpaceResponse> GetInfo(bool useUserLogins = true)
        {
            // With useUserLogins false an empty array is sent, so ProcessResponse pairs no login
            // results with credentials.
            var request = new ShareSpaceRequest {UserLogins = useUserLogins ? AppData.UserLoginManager.GetUserLoginContent() : new UserLoginContent[0]};

            return await RunCommand("GetInfo", request);
        }

        /// <summary>
        /// PcTokenの取得
        /// </summary>
        /// <param name="terminalId">本体ID</param>
        /// <param name="forced">強制的にPcTokenを発行するかどうか</param>
        /// <returns></returns>
        public async Task<PcTokenItem> GetPcTokenItem(TerminalId terminalId, bool forced = false)
        {
            // Without forced, a stored token for this terminal is reused while IsValid() holds,
            // and no server call is made.
            if (!forced)
            {
                //  新しいPCトークンを得る必要がなければ、現在のPCトークンを返す
                var pcTokenDataItem = AppData.GetPcTokenData().GetItem(terminalId);
                if (pcTokenDataItem?.IsValid() == true)
                {
                    return pcTokenDataItem;
                }
            }

            // サーバーからPCトークンを取得
            var response = await RunCommand("IssuePcToken");
            // The error has already been raised by ProcessResponse.
            if (response == null)
            {
                return null;
            }

            var token = response.Token;

            // The server token is copied into a PcTokenItem and stored under this terminal id,
            // replacing any previous item.
            var newItem = new PcTokenItem {Token = token.Token, UtcTicks = token.UtcTicks, LimitHours = token.LimitHours};

            //　PCトークンの更新
            AppData.UpdatePcTokenData(pcToken =>
            {
                pcToken.SetItem(terminalId, newItem);

                return true;
            });

            return newItem;
        }

        /// <summary>
        /// サーバーコマンド実行
        /// </summary>
        /// <param name="command"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<ShareSpaceResponse> RunCommand(string command, ShareSpaceRequest request = null)
        {
            // The request may be null for commands that take no parameters.
            var response = await _apiHelper.RunAsync(command, request);

            return ProcessResponse(response, request);
        }

        /// <summary>
        /// レスポンスを処理する
        /// </summary>
        /// <param name="response"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        private ShareSpaceResponse ProcessResponse(ShareSpaceResponse response, ShareSpaceRequest request)
        {
            // Space lists and login results are stored, and ResultReceived is raised, before the
            // error check, so both happen even when the response has an error.
            if (response != null)
            {
                var spaces = response.Result?.ShareSpaces;
                if (spaces != null)
                {
                    AppData.ShareNameManager.Save(spaces);
                    // Login results are matched with the login entries that were sent; a null
                    // request passes null.
                    AppData.UserLoginManager.AddResult(spaces, request?.UserLogins);
                }

                InvokeResultReceived(response.Result);

                if (response.HasError)
                {
                    InvokeErrorOccurred("エラーです。" + response.Error, response.Option);

                    return null;
                }
            }
            else
            {
                // A null response is treated as a communication failure, and the caller should
                // retry later.
                InvokeErrorOccurred("通信エラーです。しばらくしてから再度実行して下さい。");

                return null;
            }

            // The response is returned only when it exists and carries no error.
            return response;
        }

        /// <summary>
        /// 上限以内のスペースがあればそれに参加する
        /// </summary>
        /// <param name="result"></param>
        /// <param name="thisTerminalId"></param>
        /// <returns></returns>
        public async Task AutoJoinWhenPaidSpace(ShareSpaceResult result, TerminalId thisTerminalId)
        {
            // Runs a login check for each space whose login succeeded but whose terminal list
            // lacks this PC, using the saved login entry or an empty one; the checks run one after
            // another.
            var spaces = result?.ShareSpaces;
            if (spaces == null)
            {
                return;
            }

            // 既存のログインチェック
            var contents = AppData.UserLoginManager.GetUserLoginContent();

            foreach (var space in spaces)
            {
                if (space.LoginResult?.IsOk != true) continue;
                if (space.Terminals.Any(t => t.GetTerminalId() == thisTerminalId)) continue;

                // このコンピューターは参加していない
                var spaceId = space.GetSpaceId();
                var content = contents.FirstOrDefault(c => c.GetSpaceId() == spaceId) ?? UserLoginContent.CreateEmpty(spaceId);
                await UserLoginCheck(spaceId, content);
            }
        }

        /// <summary>
        /// パスワードを忘れた場合のウィンドウを表示
        /// </summary>
        /// <param name="spaceId"></param>
        /// <param name="owner"></param>
        public void ShowPasswordLostWindow(SpaceId spaceId, Window owner)
        {
            // Three dialogs run in a chain: request a reset, enter the verification code, show the
            // result; any dialog not confirmed ends the chain.
            var passWindow = new UserControl.PasswordLostWindow(_uiGlobal, spaceId) {Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            var passResult = passWindow.ShowDialog();
            if (passResult != true)
            {
                return;
            }

            // セキュリティコード送信完了画面へ移行
            var sendOkWin = new InputVerificationCodeWindow(_uiGlobal, passWindow.Email) {Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            sendOkWin.SetIconFrom(passWindow);
            // The code typed in the second window is submitted through the first window, which
            // keeps the request state.
            sendOkWin.RunAsync = () => passWindow.RunWidthCode(sendOkWin.Code);
            var codeResult = sendOkWin.ShowDialog();
            if (codeResult != true) // 認証コード
            {
                return;
            }

            // パスワードリセット結果を表示
            var resultWin = new UserControl.PasswordResetResultWindow(_uiGlobal, passWindow.AdminUser, UserControl.PasswordResetResultWindow.Type.AdminByEmail) {Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            resultWin.ShowDialog();
        }

        private void InvokeResultReceived(ShareSpaceResult result)
        {
            // Raised for every response, including ones that carry an error.
            ResultReceived?.Invoke(this, new ShareSpaceResultEventArgs(result));
        }

        private void InvokeErrorOccurred(string msg, DbResponseOption responseOption = null)
        {
            // The option is null except for server errors, which pass the response's Option.
            ErrorOccurred?.Invoke(this, new MessageEventArgs(msg, responseOption));
        }
    }
}
