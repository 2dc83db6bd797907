/*
 * A single shared manager for update-history windows that keeps one window per shared database id.
 * OpenHistory checks the login user's download permission on the database, reuses or creates the
 * window through GetOrCreateWindow, applies an optional filter built with GetFilterParam, and then
 * shows or activates it. _historyWindowDic is guarded by a lock on itself; each window's Closed
 * handler removes its entry, and CloseAll closes windows from a snapshot. The manager also
 * throttles background cache-reduction runs and maps special record filter values to labels.
 */
using DataStructure;
using DataStructure.History;
using DataStructure.Permissions;
using DataStructure.RecordOrdering;
using Main.Data;
using Main.DbShare;
using Main.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiSupporting;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;

namespace Main.DbHistory
{
    /// <summary>
    /// 更新履歴管理
    /// </summary>
    public class DbHistoryManager : IUiManager
    {
        /// <summary>
        /// Created eagerly once; the constructor is private, so GetInstance is the only way to
        /// reach it.
        /// </summary>
        private static readonly DbHistoryManager Manager = new DbHistoryManager();
        private readonly Dictionary<DbId, DbHistoryWindow> _historyWindowDic = new Dictionary<DbId, DbHistoryWindow>();
        private readonly ShareSpaceApiHelper _apiHelper;

        /// <summary>
        /// Time of the last start or finish of a cache-reduction run, read to drop calls that come
        /// within one second of it.
        /// </summary>
        private DateTime _lastCacheReductionTime;
        
        /// <summary>
        /// フィルタ条件
        /// </summary>
        public class FilterParam
        {
            public FilterItem<WebApiCommon.ShareSpace.UserControl.SpaceUserId> User { get; set; }
            public FilterItem<WebApiCommon.License.TerminalId> Terminal { get; set; }
            public FilterItem<int> Table { get; set; }
            public FilterItem<DataStructure.History.EditType> EditType { get; set; }
            public FilterItem<int> Record { get; set; }
            public FilterItem<int> ValueList { get; set; }
            public FilterItem<string> Setting { get; set; }
        }

        /// <summary>
        /// 更新履歴のフィルタ項目(対象とその表示テキスト)
        /// </summary>
        public class FilterItem<T>
        {
            public HashSet<T> FilterValue { get; set; }
            public string DisplayText { get; set; }
        }

        public static DbHistoryManager GetInstance()
        {
            return Manager;
        }

        /// <summary>
        /// 更新履歴ウィンドウのフィルタ条件を作る。ローカルのIDを履歴の値(共有用割当)に置き換え、
        /// 表示テキストには現在の名前を使う。withNonRecordItems はレコード以外の変更
        /// ("[レコード以外]") もレコード条件に含める。null の項目は絞り込まない。
        /// </summary>
        public FilterParam GetFilterParam(IDatabase db, TableId? tableId, RecordId[] recordIds = null, bool withNonRecordItems = false,
            EditType[] editTypes = null, ValueListId[] valueListIds = null, string[] settingNames = null)
        {
            var param = new FilterParam();
            using (db.BeginAccessLock())
            {
                // A null or empty table id leaves both the Table and Record filters null, so
                // recordIds are ignored when there is no table.
                var table = tableId.HasValue && !tableId.Value.IsEmpty ? db.GetTable(tableId.Value) : null;
                if (table != null)
                {
                    param.Table = CreateFilterItem(new[] { table.Id.Value }, new[] { table.Name });

                    if (recordIds != null)
                    {
                        var values = recordIds.Select(id => id.Value).ToList();
                        // Record names come from the current table. With withNonRecordItems, the
                        // value from RecordViewValue.Deleted goes through GetSpecialRecordItem,
                        // which throws unless that value is one it accepts.
                        var names = recordIds.Select(id => table.GetRecord(id).GetCaptionName()).ToList();
                        if (withNonRecordItems)
                        {
                            var (name, value) = GetSpecialRecordItem((int)RecordViewValue.Deleted);
                            values.Add(value);
                            names.Add(name);
                        }
                        param.Record = CreateFilterItem(values, names);
                    }
                }

                if (editTypes != null)
                {
                    param.EditType = CreateFilterItem(editTypes, editTypes.Select(e => e.ToString()));
                }
                if (valueListIds != null)
                {
                    param.ValueList = CreateFilterItem(valueListIds.Select(id => id.Value), valueListIds.Select(id => db.GetValueList(id).Data.Name));
                }
                if (settingNames != null)
                {
                    param.Setting = CreateFilterItem(settingNames, settingNames);
                }
            }
            return param;
        }

        private static FilterItem<T> CreateFilterItem<T>(IEnumerable<T> values, IEnumerable<string> names)
        {
            // Values go into a HashSet, so duplicate ids collapse, while the display text is built
            // from every name in the order given.
            return new FilterItem<T>
            {
                FilterValue = new HashSet<T>(values),
                DisplayText = Parts.ItemSelection.ItemSelectionUtility.GetDisplayText(names.ToArray(), name => name),
            };
        }

        private DbHistoryManager()
        {
            var netHelper = new NetHelper();
            _apiHelper = new ShareSpaceApiHelper(netHelper);
        }

        /// <summary>
        /// 更新履歴ウィンドウを開く
        /// </summary>
        /// <remarks>
        /// <para>
        /// 共有利用者以上の権限必要
        /// </para>
        /// </remarks>
        public void OpenHistory(UiGlobal uiGlobal, DbId dbId, FilterParam param = null,
            WebApiCommon.ShareSpace.SpaceId? spaceId = null)
        {
            // 共有クラウドの権限確認
            if (!spaceId.HasValue)
            {
                spaceId = uiGlobal.Container<Data.MainContainer>().SpaceId;
            }
            var perHolder = AppData.UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId.Value);
            // Download permission on this database is the gate; without it, only a not-permitted
            // message is shown and no window is created.
            var isPermission = perHolder.GetDbPermission(DbPermissionType.Download, dbId);
            if (!isPermission)
            {
                uiGlobal.ShowNotPermittedMessage("更新履歴");
                return;
            }

            var window = GetOrCreateWindow(uiGlobal, dbId, spaceId.Value);

            // フィルタパラメータの反映
            if (param != null)
            {
                // The filter is applied whether the window is new or reused.
                window.SetFilterParam(param);
            }
            
            // A window that is already loaded is brought to the front, and a newly created one is
            // shown for the first time.
            if (window.IsLoaded)
            {
                ControlUtility.ActivateWindow(window);
            }
            else
            {
                window.Show();
            }
        }

        /// <summary>
        /// 履歴ウィンドウの取得または生成
        /// </summary>
        private DbHistoryWindow GetOrCreateWindow(UiGlobal uiGlobal, DbId dbId, WebApiCommon.ShareSpace.SpaceId spaceId)
        {
            lock (_historyWindowDic)
            {
                // ウィンドウ取得は履歴リスト用にスレッドセーフにする必要がある

                if (_historyWindowDic.TryGetValue(dbId, out var window))
                {
                    return window;
                }

                // The model manager receives the open local database only when it is the same
                // shared database, and null otherwise.
                var openedDb = GetOpenedDb(uiGlobal, dbId);
                var apiHelper = new DbHistoryModelManager(_apiHelper, dbId, openedDb);

                var names = AppData.ShareNameManager.GetShareNames(dbId);
                var dbName = names?.DbName;

                window = new DbHistoryWindow(uiGlobal, apiHelper, dbName, spaceId);
                // The Closed handler removes the entry, so the next OpenHistory call for this id
                // builds a fresh window.
                window.Closed += (sender, args) => WindowClosed(window);

                _historyWindowDic[dbId] = window;

                return window;
            }
        }

        /// <summary>
        /// 開いているデータベースを取得
        /// </summary>
        /// <param name="uiGlobal"></param>
        /// <param name="dbId">対象のリモート共有ID</param>
        /// <returns>ローカル作成ならばデータベースを返す。ローカル作成でなければnull</returns>
        private static IDatabase GetOpenedDb(UiGlobal uiGlobal, DbId dbId)
        {
            // Without a container there is no open database, so null is returned.
            if (uiGlobal.HasContainer)
            {
                var db = uiGlobal.Db;

                // 操作者のローカル作成データか判定
                if (db.IsShare() && db.ShareDbId == dbId)
                {
                    return db;
                }
            }

            return null;
        }

        private void WindowClosed(DbHistoryWindow window)
        {
            lock (_historyWindowDic)
            {
                _historyWindowDic.Remove(window.DbId);
            }
        }

        /// <summary>
        /// すべてのウィンドウを閉じる
        /// </summary>
        public void CloseAll()
        {
            DbHistoryWindow[] array;
            lock (_historyWindowDic)
            {
                // 直接Closeすると、WindowClosedでDictionaryが変更され
                // 閉じる操作中にエラーが発生するのを防ぐ
                array = _historyWindowDic.Values.ToArray();
            }

            foreach (var w in array)
            {
                w.Close();
            }
        }

        /// <summary>
        /// リソース削除時のタスク実行
        /// </summary>
        /// <remarks>
        /// リソース削除時、同時に何回も起動しないように制御する
        /// 実際の削除機能は利用側が提供する。
        /// </remarks>
        public void RunCacheReductionTask(Action cacheReductionAction)
        {
            // 短い間隔で何回も起動しないように制御する
            if (DateTime.Now <= _lastCacheReductionTime.AddSeconds(1))
            {
                return;
            }

            // Example: a call made 0.5 seconds after the previous run started or finished is
            // dropped. The timestamp is set here before the task starts and again after it ends.
            _lastCacheReductionTime = DateTime.Now;

            Task.Run(() =>
            {
                // The action runs on a thread-pool thread while holding AppData.UserDataMutex, so
                // it waits for any other holder of that mutex.
                using (AppData.UserDataMutex.Lock())
                {
                    cacheReductionAction();
                }
                _lastCacheReductionTime = DateTime.Now;
            });
        }

        /// <summary>
        /// 特殊なレコード項目の表示名と値を返す
        /// </summary>
        public static (string, int) GetSpecialRecordItem(int recordValue)
        {
            // -2 and -1 are the record filter values for the record-only and non-record items; the
            // value is returned unchanged with its label, and any other value throws
            // ArgumentException.
            switch (recordValue)
            {
                case -2:
                    return ("[レコードのみ]", recordValue);

                case -1:
                    return ("[レコード以外]", recordValue);
            }

            throw new ArgumentException($"未対応：{recordValue}");
        }
    }
}
