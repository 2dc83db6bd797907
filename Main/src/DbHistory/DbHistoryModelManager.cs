/*
 * Fetches a shared database's change history from the share-space API, merges it with a
 * per-database header file in a local cache, and builds the parent/child models and detail items
 * that a history view shows. GetHistory runs GetHistoryInternal on a worker thread. That method
 * reads the cached header, requests entries relative to the known ages, downloads any missing
 * detail blobs, and merges and trims the list. It then saves the header and rebuilds the models
 * through ProcessHistoryContent. The content processor, the last processed ages and DbPermissions
 * are state that later name and permission lookups read, so those lookups depend on a history
 * fetch having run first. GetDetail reads per-age detail bytes from the cache or downloads them,
 * then renders settings JSON or replays transaction bytes into a fresh database; cache reduction
 * trims files by last access time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DataStructure;
using DataStructure.Config;
using DataStructure.History;
using DataStructure.Permissions;
using DataStructure.Serialization;
using DataStructure.Util;
using InfoBase;
using Main.Cti;
using Main.Data;
using Main.DbShare;
using Main.Output;
using Main.Settings;
using UiSupporting;
using UiSupporting.ConditionalFormatting;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using WebApiCommon;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using UiSupporting.DataGrid;
using UtilitiesLib.Tasks;
using Main.LayoutKeeping;
using Main.Card.LayoutManagement;
using CommonData;

namespace Main.DbHistory
{
    internal class DbHistoryModelManager
    {
        #region public constant

        /// <summary>
        /// Placeholder names: DeletedItemName replaces a table or value list name that the
        /// processor cannot resolve, NotPermittedItemName replaces a table hidden by DbPermissions,
        /// and UnknownItemName is returned for record names when no database is open.
        /// </summary>
        public const string DeletedItemName = "(削除済み)";
        public const string UnknownItemName = "(不明)";
        public const string NotPermittedItemName = "(アクセス権なし)";

        #endregion

        #region private constant

        /// <summary>
        /// Title of the message box shown by ProcessManagerException.
        /// </summary>
        private const string Caption = "更新履歴";
        /// <summary>
        /// Joins a label and a name in target strings, as in "テーブル：" followed by the table name.
        /// </summary>
        private const string ItemDelimiter = "：";

        /// <summary>キャッシュ最大保存数。</summary>
        private const int HeaderCacheMax = 10;
        /// <summary>キャッシュ最大保存数。</summary>
        private const int DetailCacheMax = 100;

        /// <summary>
        /// Cache file names are the short DB id plus a suffix: "&lt;id&gt;-h" for the header and
        /// "&lt;id&gt;-&lt;age&gt;-d" or "&lt;id&gt;-&lt;age&gt;-s" for detail files, so
        /// "&lt;id&gt;-*" matches every file of one database.
        /// </summary>
        private const string SuffixDelimiter = "-";

        /// <summary>
        /// ヘッダーのファイル名サフィックス。
        /// </summary>
        private const string HeaderFileSuffix = SuffixDelimiter + "h";

        /// <summary>
        /// DB詳細データのファイル名サフィックス。
        /// </summary>
        private const string DbDetailFileSuffix = SuffixDelimiter + "d";

        /// <summary>
        /// 設定詳細データのファイル名サフィックス。
        /// </summary>
        private const string SettingDetailFileSuffix = SuffixDelimiter + "s";

        #endregion

        #region private static readonly field

        /// <summary>
        /// Static, so one runner is shared by all manager instances; history fetches and detail
        /// downloads both run inside its Begin(false) scope.
        /// </summary>
        private static readonly SerialTaskRunner DownloadTaskRunner = new SerialTaskRunner();

        #endregion

        #region private field

        private readonly ShareSpaceApiHelper _apiHelper;
        /// <summary>
        /// Holds the lookup data used for names (users, terminals, tables, value lists, deleted
        /// records, schemata). GetHistoryInternal replaces it on each successful run with a
        /// processor built from the previous one.
        /// </summary>
        private DbHistoryContentProcessor _processor = new DbHistoryContentProcessor(null);
        /// <summary>
        /// Ages of the newest entry already turned into a model, with -1 meaning none. They serve
        /// as the request start on a later fetch and as the skip threshold in
        /// ProcessHistoryContent.
        /// </summary>
        private long _lastDbAge = -1;
        private long _lastSettingAge = -1;

        #endregion

        #region public property

        public DbId DbId { get; }
        public IDatabase OpenedDb { get; }
        public IDatabase BaseDb { get; }
        public IdCreator IdCreator { get; }
        /// <summary>
        /// One directory shared by all databases; files are told apart only by the id prefix from
        /// GetCacheFilePath.
        /// </summary>
        public string CacheDir => Path.Combine(AppData.CacheDir, "history");
        public DbHistoryContentProcessor ContentProcessor => _processor;

        /// <summary>
        /// クラウドから取得した権限。
        /// </summary>
        public DbPermissionsHolder DbPermissions { get; private set; }

        #endregion

        #region ctor

        /// <param name="openedDb">開いているDB。 null の場合はクラウドデータ比較モードなのでダミーDBを使う。</param>
        public DbHistoryModelManager(ShareSpaceApiHelper apiHelper, DbId dbId, IDatabase openedDb)
        {
            _apiHelper = apiHelper;
            DbId = dbId;
            OpenedDb = openedDb;
            // In cloud comparison mode OpenedDb stays null while BaseDb is a dummy, so IdCreator
            // and DbPermissions still work; record-name lookups check OpenedDb and skip themselves
            // in that mode.
            BaseDb = openedDb ?? DbFactoryCreator.GetDummyDatabase();
            IdCreator = new IdCreator(BaseDb);
        }

        #endregion

        #region public method

        /// <summary>
        /// 履歴情報を取得したモデルを返す。
        /// null が戻り値の場合は、開始に失敗している。
        /// </summary>
        public async Task<DbHistoryModel.ParentRecord[]> GetHistory(Context context)
        {
            try
            {
                // ManagerException thrown on the worker thread is rethrown by await and handled
                // below; any other exception type propagates to the caller.
                return await Task.Run(async () =>
                {
                    using (DownloadTaskRunner.Begin(false))
                    {
                        return await GetHistoryInternal(context);
                    }
                });
            }
            catch (ManagerException e)
            {
                ProcessManagerException(context, e);
                return null;
            }
        }

        private static void ProcessManagerException(Context context, ManagerException e)
        {
            // A not-available exception carries no message, so the UI gets the dedicated callback
            // instead of a message box; any other manager error is shown and then the view is
            // closed.
            if (!e.IsHistoryAvailable)
            {
                context.NotAvailableAction();
            }
            else
            {
                context.UiGlobal.ShowMessage(e.Message, Caption, MessageBoxButton.OK, null);
                context.CloseAction();
            }
        }

        public async Task<DbHistoryModel.ParentRecord[]> GetHistoryInternal(Context context)
        {
            var uiGlobal = context.UiGlobal;
            // Both ages are negative only while no entry has been processed yet; only then is the
            // header file read here, which seeds the request ages and gives a fallback list if
            // nothing new arrives.
            var lastDbAge = _lastDbAge;
            var lastSettingAge = _lastSettingAge;
            IList<DbHistoryContent> historyContents = null;
            IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList = null;
            // Header cache path, "<id>-h" under CacheDir.
            var uri = GetCacheFilePath(HeaderFileSuffix);

            // 引数にアクセスしてもらっているキャッシュを探す
            if (lastDbAge < 0 && lastSettingAge < 0)
            {
                var header = LoadHistoriesContent(uri);
                if (header != null)
                {
                    lastDbAge = header.LastDbAge;
                    lastSettingAge = header.LastSettingAge;
                    historyContents = header.Historys;
                    omittedSchemaList = header.OmittedSchemata;
                }
            }

            if (context.IsCancel())
            {
                return null;
            }

            // The detail blob name array is parallel to contents (GetHistoryContents sorts both
            // together), so index i gives the blob of contents[i].
            var (contents, detailBlobNames, containerUri, availableHistoryMax,
                visibleMinAges) = await GetHistoryContents(context, lastDbAge, lastSettingAge);
            if (context.IsCancel())
            {
                return null;
            }

            // コンテンツを追加する
            if (contents.Length > 0)
            {
                // 一つ目から読み込み、残っている不足分内容を読み込む
                for (var i = 0; i < contents.Length; i++)
                {
                    var record = contents[i];
                    // Only entries that came without inline detail are downloaded; a failed
                    // download throws ManagerException and aborts the whole fetch.
                    if (record.Detail == null)
                    {
                        var blobName = detailBlobNames[i];
                        record.Detail = await GetHistoryDetailContent(containerUri, blobName);
                        if (context.IsCancel())
                        {
                            return null;
                        }
                    }
                }

                // Collects the cached omitted schemata plus any that the composer adds while
                // merging old entries, and is saved with the header.
                var omittSchemaAdditionalList = new List<DbHistoryDetailItemContent.TableContent>();
                // The merged list is composed down to the allowed count before saving, so the
                // header on disk always holds the trimmed form.
                var list = AddCachedHistories(uri, contents, omittSchemaAdditionalList);
                ComposeHistories(list, availableHistoryMax, visibleMinAges, omittSchemaAdditionalList);
                SaveHistoriesContent(uri, list, omittSchemaAdditionalList);

                historyContents = list;
                omittedSchemaList = omittSchemaAdditionalList;
            }

            // Null when there was no usable header and the API returned no entries, or when a
            // later call gets nothing new; the caller then receives null.
            if (historyContents == null)
            {
                return null;
            }

            // Resetting both ages makes ProcessHistoryContent rebuild the whole model list from
            // the merged history; afterwards they hold the newest processed ages.
            _lastDbAge = _lastSettingAge = -1;
            _processor = new DbHistoryContentProcessor(_processor); // クリアの代わりに取り直し
            var list2 = new List<DbHistoryModel.ParentRecord>();
            ProcessHistoryContent(historyContents, omittedSchemaList, list2);
            // Marks the first record in the list by calling SetFirst on it.
            list2.FirstOrDefault()?.SetFirst();
            return list2.ToArray();
        }

        /// <summary>
        /// Downloads one detail blob for a history entry; a null result becomes a ManagerException,
        /// which GetHistory turns into a message box and close.
        /// </summary>
        private async Task<DbHistoryDetailContent> GetHistoryDetailContent(string containerUri, string detailBlobName)
        {
            var content = await _apiHelper.DownloadBlobAsync<DbHistoryDetailContent>(containerUri, detailBlobName);
            if (content == null)
            {
                throw new ManagerException("履歴一覧のダウンロードに失敗しました。");
            }

            return content;
        }

        private DbHistoryModel.ParentRecord GetModel(DbHistoryContent content)
            => new DbHistoryModel.ParentRecord(content, this);

        /// <summary>
        /// An unreadable file yields null. A file that loads but fails IsValid deletes every cache
        /// file of this database, both header and details, and also yields null. A valid one has
        /// its access time refreshed so cache reduction ranks it as recent.
        /// </summary>
        private DbHistoriesContent LoadHistoriesContent(string cacheFilePath)
        {
            var content = JsonUtility.LoadObject<DbHistoriesContent>(cacheFilePath, true);
            if (content != null)
            {
                if (content.IsValid())
                {
                    UpdateLastAccessTime(cacheFilePath);
                    return content;
                }

                DeleteCacheFiles();
            }

            return null;
        }

        /// <summary>
        /// Access time only orders files for CacheReduction, so only IOException is swallowed here;
        /// other exceptions still propagate.
        /// </summary>
        private static void UpdateLastAccessTime(string path)
        {
            try
            {
                File.SetLastAccessTime(path, DateTime.Now);
            }
            catch (IOException)
            {
                // 読み込みで更新するだけなのでさぼっておく
            }
        }

        /// <summary>
        /// キャッシュに存在する履歴情報と、新しい履歴情報を合成する。
        /// 返却される変更履歴リストは、<paramref name="diffContents"/> に含まれる不要なアイテムが追加されない。
        /// 省略スキーマ情報は不要なそれが追加される可能性があるので、リストの不必要な要素を削除すること。
        /// </summary>
        private List<DbHistoryContent> AddCachedHistories(string cacheFilePath, DbHistoryContent[] diffContents,
            List<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            // Cached entries come first. Downloaded entries are appended from the first one whose
            // two ages both reach the header's last ages; if none does, nothing new is added.
            var list = new List<DbHistoryContent>();
            var header = LoadHistoriesContent(cacheFilePath);
            if (header != null)
            {
                list.AddRange(header.Historys);
                if (header.OmittedSchemata != null)
                {
                    omittedSchemaList.AddRange(header.OmittedSchemata);
                }

                for (var i = 0; i < diffContents.Length; i++)
                {
                    var content = diffContents[i];
                    // The test uses >=, so the entry equal to the cached last ages is appended
                    // again. Example: header last (10,5), downloads (9,5),(10,5),(11,5) give
                    // cached…,(10,5),(10,5),(11,5); ProcessHistoryContent later skips the repeated
                    // (10,5).
                    if (content.DbAge >= header.LastDbAge && content.SettingAge >= header.LastSettingAge)
                    {
                        list.AddRange(diffContents.Skip(i));
                        break;
                    }
                }
            }
            else
            {
                list.AddRange(diffContents);
            }

            return list;
        }

        /// <summary>変更履歴リストを与えられた取得対象数に合わせる。</summary>
        private static void ComposeHistories(List<DbHistoryContent> list, int availableHistoryMax,
            DbAgesContent visibleMinAges, IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            // Starts at the oldest entry that fits availableHistoryMax, then moves forward to the
            // first entry whose ages both reach visibleMinAges.
            var startDispIndex = Math.Max(0, list.Count - availableHistoryMax);
            for (; startDispIndex < list.Count; startDispIndex++)
            {
                var content = list[startDispIndex];
                if (visibleMinAges.DbAge <= content.DbAge && visibleMinAges.SettingAge <= content.SettingAge)
                {
                    break;
                }
            }

            // Index 0 means the list already fits and its first entry is visible.
            if (startDispIndex == 0)
            {
                return; // 合成の必要なし
            }

            // Entries 0 through startDispIndex inclusive are folded into one entry that replaces
            // list[startDispIndex]. Example: 8 entries, max 5, list[3] visible gives start 3:
            // entries 0–3 are composed, 0–2 are removed, and the new first entry is the composite,
            // leaving 5.
            var composer = new DbHistoryComposer();
            for (var i = 0; i <= startDispIndex; i++)
            {
                composer.Compose(list[i], omittedSchemaList);
            }

            list.RemoveRange(0, startDispIndex);
            list[0] = composer.GetResult();
        }

        private static void SaveHistoriesContent(string cacheFilePath, List<DbHistoryContent> list,
            IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            // The last entry's ages become the header's LastDbAge/LastSettingAge, which the next
            // run uses to request and merge only newer entries.
            var last = list.Last();
            var content = DbHistoriesContent.Create(last.DbAge, last.SettingAge, list.ToArray(),
                omittedSchemaList?.ToArray());
            FileUtility.PreparePath(cacheFilePath);
            JsonUtility.SaveObject(content, cacheFilePath, true);
        }

        /// <summary>
        /// 履歴データリストを処理し、履歴一覧表示用モデルリストに格納する。
        /// </summary>
        private void ProcessHistoryContent(IEnumerable<DbHistoryContent> contents, IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList, List<DbHistoryModel.ParentRecord> recordList)
        {
            // スキーマを先に記憶する
            if (omittedSchemaList != null)
            {
                foreach (var content in omittedSchemaList)
                {
                    _processor.StoreTableContentForSchema(content);
                }
            }

            foreach (var content in contents)
            {
                // Entries older than the last processed ages in either age are skipped, and an
                // exact repeat of the last processed ages is skipped too. Example: last (10,5)
                // skips (9,6) and (10,5) but accepts (10,6). Each accepted entry advances both
                // ages.
                if (content.DbAge < _lastDbAge || content.SettingAge < _lastSettingAge)
                {
                    continue;
                }

                if (content.DbAge == _lastDbAge && content.SettingAge == _lastSettingAge)
                {
                    continue;
                }

                _processor.AddContent(content);
                var model = GetModel(content);
                recordList.Add(model);
                _lastDbAge = content.DbAge;
                _lastSettingAge = content.SettingAge;
            }
        }

        /// <summary>
        /// 共有スペースAPIから履歴データリストを取得する。
        /// </summary>
        private async Task<(DbHistoryContent[], string[], string containerUri, int availableHistoryMax, DbAgesContent visibleMinAges)> GetHistoryContents(Context context, long dbAge, long settingAge)
        {
            var pack = await GetHistoryPack(dbAge, settingAge);
            if (!pack.IsHistoryAvailable)
            {
                // The null message marks this as the not-available case for
                // ProcessManagerException.
                throw new ManagerException(null) { IsHistoryAvailable = false };
            }

            if (pack.ShouldRefresh)
            {
                // Clears the header too, so AddCachedHistories, which rereads it later, finds none
                // and keeps only the downloaded entries.
                DeleteCacheFiles();
            }

            var contents = pack.Items.Select(DbHistoryContent.Get).ToArray();
            var array = pack.Items.Select(item => item.DetailBlobName).ToArray();
            // Array.Sort(keys, items) reorders the blob names together with the contents, keeping
            // the two arrays index-aligned.
            Array.Sort(contents, array);

            // Reports the server's limit info to the UI through a callback that is invoked without
            // a null check, so it must be set.
            context.SetMaxAction(pack.MaxInfo);

            return (contents, array, pack.ItemContainerUri, pack.MaxInfo.AvailableMax, pack.VisibleMinAges);
        }

        private void DeleteCacheFiles()
        {
            // GetCacheFilePath("-") yields "<dir>/<id>-"; the pattern "<id>-*" then removes the
            // header and all detail files of this database.
            var path = GetCacheFilePath(SuffixDelimiter);
            var dir = Path.GetDirectoryName(path);
            var pattern = Path.GetFileName(path) + "*";
            foreach (var delPath in Directory.GetFiles(dir, pattern))
            {
                FileUtility.SafeDeleteFile(delPath);
            }
        }

        private async Task<DbHistoryPack> GetHistoryPack(long dbAge, long settingAge)
        {
            var request = new ShareSpaceRequest()
            {
                TargetDb = DbId.Value,
                TargetAges = new DbAgesContent
                {
                    DbAge = dbAge,
                    SettingAge = settingAge,
                },
            };
            var response = await RunAsync("GetDbHistory", request);

            // Permissions are replaced on every history fetch from the login result returned with
            // it.
            DbPermissions = new DbPermissionsHolder(BaseDb, response.UserLoginResult?.Permissions?.Db);
            return response.DbHistory;
        }

        private async Task<ShareSpaceResponse> RunAsync(string command, ShareSpaceRequest request)
        {
            // Every API call goes through here. An error or null response becomes a
            // ManagerException carrying the server message; a success passes the share-space
            // result to the current processor for later name lookups.
            var response = await _apiHelper.RunAsync(command, request);
            if (response == null || response.HasError)
            {
                throw new ManagerException(WebApiResponse.GetErrorMessage(response));
            }

            var targetSpace = response.GetTargetSpaceId();
            _processor.SetShareSpaceResult(targetSpace, response.Result);

            return response;
        }

        public string GetUserName(SpaceUserId userId) => _processor.GetUserName(userId);

        public string GetTerminalName(TerminalId terminalId) => _processor.GetTerminalName(terminalId);

        public string GetOperationString(EditType editType)
        {
            // Any value other than the listed ones maps to the combined-operation label.
            switch (editType)
            {
                case EditType.None:
                    return "なし";
                case EditType.First:
                    return "先頭";
                case EditType.Add:
                    return "追加";
                case EditType.Change:
                    return "更新";
                case EditType.Delete:
                    return "削除";
                default:
                    return "複合";
            }
        }

        public string GetTargetString(DbHistoryModel.ParentRecord model)
        {
            // Zero or fewer details give an empty string, one detail shows that child's target at
            // record index 0, and more give a count such as "3 件の対象".
            var count = model.DetailCount;
            if (count <= 0)
            {
                return string.Empty;
            }

            if (count == 1)
            {
                return GetTargetString(model.Children.First(), 0);
            }

            return $"{count} 件の対象";
        }

        public bool IsPermitted(DbHistoryModel.ParentRecord model)
        {
            // Only a single-detail record can be hidden; parents with zero or several details
            // always count as permitted.
            return model.DetailCount != 1 || IsPermitted(model.Children.First());
        }

        public long GetTargetDbAge(DbHistoryModel.ChildRecord model, int recordIndex)
        {
            // Table entries carrying per-record ages return the age at recordIndex, which must be
            // within RecordAges; all other entries use the entry's own DbAge.
            if (model.TableValue > 0 && model.RecordAges != null)
            {
                return model.RecordAges[recordIndex];
            }

            return model.DbAge;
        }

        public string GetTargetString(DbHistoryModel.ChildRecord model, int recordIndex)
        {
            // Labels for table-level operations; other kinds give null, which interpolates as
            // nothing.
            string GetSuffix()
            {
                switch (model.Kind)
                {
                    case TransactionSerializer.Kind.ChangingTableInfo:
                        return " (名称)";
                    case TransactionSerializer.Kind.UpdatingSchema:
                        return " (テーブル定義)";
                    case TransactionSerializer.Kind.AutoNumberInfo:
                        return " (オートナンバー)";
                    case TransactionSerializer.Kind.UpdatingRecordOrder:
                        return " (レコード並び替え)";
                    default:
                        return null;
                }
            }

            // Checked in order: table, then value list, then setting; an entry with none of them
            // yields an empty string.
            if (model.TableValue > 0)
            {
                var table = IdCreator.GetTableId(model.TableValue);
                var isVisibleTable = DbPermissions.IsTableVisible(table, null);
                // A hidden table shows the no-permission name and never its record part; a visible
                // table whose name the processor cannot resolve shows the deleted name.
                var tableName = isVisibleTable ? _processor.GetTableName(table) : NotPermittedItemName;
                tableName ??= DeletedItemName;
                var recordValues = model.RecordValues;
                if (recordValues != null && isVisibleTable)
                {
                    var value = recordValues[recordIndex];
                    // Record names are looked up only when a database is open, so comparison mode
                    // shows just "<value>". A null name still leaves the delimiter, because
                    // concatenating null adds nothing.
                    var recordName = OpenedDb == null ? null : ItemDelimiter + GetRecordDisplayName(model.TableValue, value);
                    return $"テーブル{ItemDelimiter}{tableName} / レコード<{value}>{recordName}";
                }

                return $"テーブル{ItemDelimiter}{tableName}{GetSuffix()}";
            }

            if (model.ValueListValue > 0)
            {
                var valueListName = _processor.GetValueListName(model.ValueListValue);
                return "値リスト" + ItemDelimiter + (valueListName ?? DeletedItemName);
            }

            if (!string.IsNullOrEmpty(model.SettingName))
            {
                var settingName = "設定" + ItemDelimiter + NamesDef.SettingDisplayName(model.SettingName);
                // The setting sub-item text, if any, is appended in parentheses after the
                // setting's display name.
                var detailName = model.SettingSub?.GetString();
                if (!string.IsNullOrEmpty(detailName))
                {
                    return settingName + $" ({detailName})";
                }

                return settingName;
            }

            return string.Empty;
        }

        public bool IsPermitted(DbHistoryModel.ChildRecord model)
        {
            // Only table entries are permission-checked; value list and setting entries are always
            // permitted.
            if (model.TableValue > 0)
            {
                var table = IdCreator.GetTableId(model.TableValue);
                return DbPermissions.IsTableVisible(table, null);
            }

            return true;
        }

        private string GetRecordDisplayName(int tableValue, int recordValue)
        {
            // Called only when OpenedDb is non-null; the table is read inside the database access
            // lock.
            using (OpenedDb.BeginAccessLock())
            {
                var tableId = IdCreator.GetTableId(tableValue);
                var recordId = IdCreator.GetRecordId(tableValue, recordValue);
                var table = OpenedDb.GetTable(tableId);
                return GetRecordName(table, tableValue, recordId);
            }
        }

        public string GetRecordsDisplayString(int tableValue, IEnumerable<int> recordValues, bool onlyFirstElement, string multiValueDelimiter)
        {
            // In comparison mode no record can be resolved, so the unknown name stands for the
            // whole list.
            if (OpenedDb == null)
            {
                return UnknownItemName;
            }

            var nameList = new List<string>();
            using (OpenedDb.BeginAccessLock())
            {
                var tableId = IdCreator.GetTableId(tableValue);
                var table = OpenedDb.GetTable(tableId);
                foreach (var recordValue in recordValues)
                {
                    var recordId = IdCreator.GetRecordId(tableValue, recordValue);
                    var recordName = GetRecordName(table, tableValue, recordId);
                    // Records without a name are left out. onlyFirstElement returns the first
                    // resolved name; if none resolves, the join yields an empty string. The
                    // delimiter defaults to ", ".
                    if (recordName != null)
                    {
                        if (onlyFirstElement)
                        {
                            return recordName;
                        }

                        nameList.Add(recordName);
                    }
                }
            }

            return string.Join(multiValueDelimiter ?? ", ", nameList);
        }

        public string GetRecordName(ITable table, int tableValue, RecordId recordId)
        {
            // A zero table value or an empty record id has no name.
            if (tableValue == 0 || recordId.IsEmpty)
            {
                return null;
            }

            var root = table.GetRecord(recordId);
            if (!root.IsDeleted)
            {
                return root.GetCaptionName();
            }

            // A deleted record falls back to the name the processor remembered for it, which may
            // also be null.
            return _processor.GetDeletedRecordName(tableValue, recordId.Value);
        }

        /// <summary>
        /// <paramref name="table"/> に含まれる表示可能レコードIDリストを作成する。
        /// レコード順に依存しない。IDの小さい順序になる。
        /// </summary>
        public IList<RecordId> GetDisplayableRecordIds(ITable table, int tableValue)
        {
            // テーブルが削除されているなら、この時点における最大数。
            // テーブルが削除されていないなら、現在の最大数。
            var count = table.IsDeleted ? _processor.GetRecordElementCount(tableValue) : table.GetNextRecordId().Value;
            // count is an exclusive upper bound: if it is 5, values from one past RecordId.Empty
            // up to 4 are checked.
            var list = new List<RecordId>(count);

            // 先頭 empty は除く。
            for (var v = RecordId.Empty.Value + 1; v < count; v++)
            {
                var recordId = IdCreator.GetRecordId(tableValue, v);
                // A deleted record is kept only when the processor still has a name for it, so it
                // can be shown in history.
                if (!table.GetRecord(recordId).IsDeleted || _processor.GetDeletedRecordName(tableValue, v) != null)
                {
                    list.Add(recordId);
                }
            }

            return list;
        }

        public async Task<DbHistoryViewModel.DetailItem> GetDetail(Context context, DbHistoryModel.DetailParam param)
        {
            try
            {
                // Unlike GetHistory, only the download step runs inside the shared
                // DownloadTaskRunner scope; parsing the bytes happens outside it.
                return await Task.Run(async () =>
                {
                    return await GetDetailInternal(context, param);
                });
            }
            catch (ManagerException e)
            {
                ProcessManagerException(context, e);
                return null;
            }
        }

        private async Task<DbHistoryViewModel.DetailItem> GetDetailInternal(Context context, DbHistoryModel.DetailParam param)
        {
            var uiGlobal = context.UiGlobal;
            // A null param yields null rather than an exception.
            if (param == null)
            {
                return null;
            }

            var isSetting = param.IsSetting;

            byte[] bytes;
            using (DownloadTaskRunner.Begin(false))
            {
                // Cancellation is checked before and after the download so a cancelled request
                // does no parsing.
                if (context.IsCancel())
                {
                    return null;
                }

                bytes = await GetDetailItemBytes(param, isSetting);
                if (context.IsCancel())
                {
                    return null;
                }
            }

            if (isSetting)
            {
                return GetSettingDetail(bytes, param.SettingName, param.DbAge, uiGlobal.TelNoSplitter);
            }

            var target = param.GetDbTarget();
            return GetDbDetail(bytes, target, uiGlobal.TelNoSplitter, context.DbItemCreator);
        }

        private string GetCacheFilePath(string suffix)
        {
            // The file prefix is the short form of the database id, shared by the header and
            // detail files of that database.
            var fileName = StringUtility.GetShortDigits(DbId.Value);
            return Path.Combine(CacheDir, fileName + suffix);
        }

        private async Task<byte[]> GetDetailItemBytes(DbHistoryModel.DetailParam param, bool isSetting)
        {
            // Detail files are keyed by one age and a kind suffix. Example: db age 42 gives
            // "<id>-42-d"; setting age 7 gives "<id>-7-s".
            var age = isSetting ? param.SettingAge : param.DbAge;
            var suffix = isSetting ? SettingDetailFileSuffix : DbDetailFileSuffix;
            var path = GetCacheFilePath($"{SuffixDelimiter}{age}{suffix}");

            byte[] bytes;
            if (File.Exists(path))
            {
                // A cache hit reads the file and refreshes its access time, keeping it from being
                // evicted early.
                bytes = ReadFile(path);
            }
            else
            {
                var request = new ShareSpaceRequest
                {
                    TargetDb = DbId.Value,
                    TargetAges = new DbAgesContent
                    {
                        DbAge = isSetting ? -1 : param.DbAge,
                        SettingAge = isSetting ? param.SettingAge : -1,
                    },
                };
                var response = await RunAsync("GetDetailHistoryInfo", request);
                var history = response.HistoryDetail;
                FileUtility.PreparePath(path);
                // The blob is written straight to the cache path; a failed download throws
                // ManagerException.
                if (!_apiHelper.DownloadToFile(history.ContainerUri, history.BlobName, path))
                {
                    throw new ManagerException("履歴詳細データのダウンロードに失敗しました。");
                }

                bytes = ReadFile(path);
                // Cache reduction runs only after a new file has been added, through the shared
                // history manager's task.
                DbHistoryManager.GetInstance().RunCacheReductionTask(CacheReduction);
            }

            return bytes;
        }

        private byte[] ReadFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            UpdateLastAccessTime(path);
            return bytes;
        }

        private DbHistoryViewModel.DetailItem GetSettingDetail(byte[] bytes, string settingName, long dbAge, TelNoSplitter splitter)
        {
            // Returns null when the bytes do not deserialize or do not contain the named setting.
            var content = JsonUtility.NetDeserialize<DbSettingsContent>(bytes, true)?.GetSetting(settingName);
            if (content == null)
            {
                return null;
            }

            var creator = new DetailItemSettingCreator(this, DbPermissions)
            {
                RootLabel = NamesDef.SettingDisplayName(settingName) + "設定",
            };
            // Each call builds a fresh database at dbAge, stores it on the creator, and returns
            // its access lock for the using block; card and field-width layouts complete loading
            // first.
            IDisposable LocalOpenDb(bool shouldCompleteLoad = false)
            {
                creator.Db = CreateDb(dbAge, splitter);
                if (shouldCompleteLoad)
                {
                    creator.Db.CompleteLoad(false);
                }
                return creator.Db.BeginAccessLock();
            }

            switch (settingName)
            {
                // Global settings are rendered without opening a database.
                case "global.setting":
                    {
                        var data = content.GetData<GlobalSettingData>();
                        creator.CreateItem(data, creator.Global);
                    }
                    break;
                case "cti.setting":
                    using (LocalOpenDb())
                    {
                        var data = CtiSettingDataContent.GetSetting(content.GetData<CtiSettingDataContent>(), creator.Db);
                        creator.CreateItem(data, creator.Cti);
                    }
                    break;
                case "table-layout.setting":
                    using (LocalOpenDb())
                    {
                        var data = content.GetData<TableLayoutContent>();
                        creator.CreateItem(data, creator.TableLayout);
                    }
                    break;
                case "output-template.setting":
                    using (LocalOpenDb())
                    {
                        var data = content.GetData<OutputTemplateContent>();
                        creator.CreateItem(data, creator.OutputTemplate);
                    }
                    break;
                case "conditional-format.setting":
                    using (LocalOpenDb())
                    {
                        var data =
                            new ConditionalFormattingSet(content.GetData<ConditionalFormattingSetContent>(), creator.Db);
                        creator.CreateItem(data, creator.ConditionalFormat);
                    }
                    break;
                case "card-layout.setting":
                    using (LocalOpenDb(true))
                    {
                        var data = content.GetData<CardPropertyLayoutSetContent>();
                        var manager = new CardPropertyLayoutManager(creator.Db, data, null);
                        creator.CreateItem(manager, creator.CardPropertyLayout);
                    }
                    break;
                case "field-width.setting":
                    using (LocalOpenDb(true))
                    {
                        var data = content.GetData<DataGridFieldWidthSetContent>();
                        creator.CreateItem(data, creator.DataGridFieldWidth);
                    }
                    break;
                default:
                    // Unknown setting names throw ArgumentException, which GetDetail does not
                    // catch, so it reaches the caller.
                    throw new ArgumentException(nameof(settingName));
            }

            return creator.GetResultItem();
        }

        private DbHistoryViewModel.DetailItem GetDbDetail(byte[] bytes, DbHistoryModel.DetailDbTarget target,
            TelNoSplitter splitter, IDetailItemDbCreator creator)
        {
            // The transaction bytes are replayed into a fresh database prepared for the target
            // age, with the helper supplying the read and post-deserialize callbacks.
            var db = CreateDb(target.DbAge, splitter);

            // トランザクションを展開する。
            var helper = new TransactionDeserializeHelper(db, target, this, creator, DbPermissions);
            db.DeserializeTransactionBytes(bytes, helper.GetReadActions(), helper.GetDeserializedActions());

            // The detail item is built under the access lock of the replayed database.
            using (db.BeginAccessLock())
            {
                return helper.GetDetailItem();
            }
        }

        private IDatabase CreateDb(long dbAge, TelNoSplitter splitter)
        {
            // A temporary database with no restriction limits and no DB id, prepared by the
            // processor for the given age and used only to render one detail.
            var restriction = Restriction.GetNoLimited();

            // 設定用なので履歴記録機能はつけない。
            var serializer = MainContainer.CreateDataSerializer(null);
            var db = MainContainer.CreateDatabase(DbId.Empty, serializer, restriction, splitter, null);
            _processor.SetupDb(db, dbAge);
            return db;
        }

        private void CacheReduction()
        {
            var info = new DirectoryInfo(CacheDir);
            // Scans the shared history directory for all databases. Detail files (-d, -s) and
            // headers (-h) are counted separately, and any other file is ignored.
            var files = info.GetFiles("*", SearchOption.TopDirectoryOnly);
            var headers = new List<FileInfo>();
            var details = new List<FileInfo>();
            foreach (var item in files)
            {
                var name = item.Name;
                if (name.EndsWith(DbDetailFileSuffix) || name.EndsWith(SettingDetailFileSuffix))
                {
                    details.Add(item);
                }
                else if (name.EndsWith(HeaderFileSuffix))
                {
                    headers.Add(item);
                }
            }

            // Oldest access time first, so the loops below delete the least recently used files.
            headers.Sort(AccessTimeComparison);
            details.Sort(AccessTimeComparison);

            // Only the surplus is deleted. Example: 104 detail files against a limit of 100 delete
            // the 4 oldest; a negative surplus deletes nothing.
            var headerCount = headers.Count - HeaderCacheMax;
            for (var i = 0; i < headerCount; i++)
            {
                FileUtility.SafeDeleteFile(headers[i].FullName);
            }

            var detailCount = details.Count - DetailCacheMax;
            for (var i = 0; i < detailCount; i++)
            {
                FileUtility.SafeDeleteFile(details[i].FullName);
            }
        }

        /// <summary>
        /// Ascending order of LastAccessTime, with equal times treated as equal.
        /// </summary>
        private static int AccessTimeComparison(FileInfo info1, FileInfo info2)
        {
            if (info1.LastAccessTime < info2.LastAccessTime)
            {
                return -1;
            }

            if (info1.LastAccessTime > info2.LastAccessTime)
            {
                return 1;
            }

            return 0;
        }

        #endregion

        #region class Context

        /// <summary>
        /// Callbacks and services from the history view. NotAvailableAction, CloseAction and
        /// SetMaxAction are invoked without null checks, so they must be set when those paths can
        /// run.
        /// </summary>
        public class Context
        {
            public UiGlobal UiGlobal { get; set; }
            public Func<bool> IsCancelFunc { get; set; }
            public Action<DbHistoryMaxInfo> SetMaxAction { get; set; }
            public Action NotAvailableAction { get; set; }
            public Action CloseAction { get; set; }
            public IDetailItemDbCreator DbItemCreator { get; set; }

            /// <summary>IsCancelFunc が null のときは false を返す。</summary>
            public bool IsCancel() => IsCancelFunc?.Invoke() ?? false;
        }

        #endregion

        #region exception class

        /// <summary>
        /// Internal error type that GetHistory and GetDetail turn into UI actions; other exception
        /// types pass through them.
        /// </summary>
        private class ManagerException : Exception
        {
            /// <summary>
            /// True unless set otherwise; GetHistoryContents sets it to false when the server
            /// reports history as unavailable.
            /// </summary>
            public bool IsHistoryAvailable { get; set; } = true;

            public ManagerException(string msg) : base(msg)
            {
            }
        }

        #endregion
    }
}
