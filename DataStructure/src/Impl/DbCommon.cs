/*
 * Holds per-database state shared by the database implementation classes: the field sets named by
 * each record index, the fields whose type needs dynamic properties, per-table dynamic ages,
 * auto-number bytes, unique properties and a suppression scope for data-changed notifications.
 * UpdateDynamicInfo rebuilds the dynamic field sets from the current schemas and then refreshes
 * each table's SchemaDynamicInfo with the given database age, which GetSchemaDynamicAge reads
 * later. Network work is passed on: the current UTC time comes from DbApiHelper when one is
 * present, and UpdateShareDb hands a refresh to DbConnectionThread only for a shared database.
 */
using DataStructure.AutoNumber;
using DataStructure.Calculation;
using DataStructure.Net;
using DataStructure.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UtilitiesLib;
using UtilitiesLib.Basic;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace.UserControl;
using CommonData;

namespace DataStructure.Impl
{
    /// <summary>
    /// データベースの共通処理クラス。IDatabase や IImplDatabase 系のクラスで共有されます。
    /// </summary>
    internal class DbCommon
    {
        private readonly IImplDatabase _implDb;
        private readonly DbApiHelper _dbApiHelper;
        private readonly DbConnectionThread _connectionThread;
        /// <summary>
        /// May be null; WriteErrorLog then does nothing.
        /// </summary>
        private readonly Action<string, Exception> _writeErrorLogAction;

        /// <summary>
        /// Cleared by ChangeToStandalone; while it is null, HasEditorValue returns false for every
        /// age.
        /// </summary>
        private UserControlDbInfoContent _userControlDbInfo;
        /// <summary>
        /// Created on demand by GetBinaryDataId when nothing has been set yet.
        /// </summary>
        private DbUniquePropertiesContent _uniqueProperties;

        internal bool SkipVerifyApplyAge { get; set; }

        /// <summary>
        /// Database を開いてから初期処理が終わったかフラグ
        /// </summary>
        public bool IsLoadCompleted { get; set; }

        /// <summary>
        /// DBの自動番号フィールドの状態 (null の場合は同期取得する)
        /// </summary>
        public byte[] AutoNumberBytes { get; private set; }

        /// <summary>
        /// Raised by InvokeRecordIndexUpdated with the RecordIndexManager as the sender.
        /// </summary>
        public event EventHandler RecordIndexUpdated;

        /// <summary>
        /// RecordIndex に設定されているフィールドの辞書。
        /// (いずれかの RecordIndex に設定されていれば、該当のレコードは更新時に再計算されます)<br/>
        /// string: RecordIndex の「名前」。
        /// </summary>
        private readonly Dictionary<string, IDictionary<TableId, HashSet<FieldId>>> _recordIndexFieldDictionary = new Dictionary<string, IDictionary<TableId, HashSet<FieldId>>>();

        /// <summary>
        /// Backs BeginToSuppressDataChanged and IsSuppressDataChanged; DbConnectionThread keeps a
        /// scope open while it downloads and applies shared data.
        /// </summary>
        private readonly SuppressHelper _suppressDataChanged = new SuppressHelper();

        /// <summary>
        /// Replaced as a whole by UpdateDynamicFieldInfo instead of being edited in place, and
        /// GetDynamicFieldSet hands out copies, so a caller's set is not affected by later rebuilds
        /// and changes to it do not reach this map.
        /// </summary>
        private Dictionary<TableId, HashSet<FieldId>> _dynamicFieldIdDic = new Dictionary<TableId, HashSet<FieldId>>();

        /// <summary>
        /// Entries are added per table on first update and are not removed, so a table that has
        /// left TableIds is still refreshed by UpdateDynamicAge.
        /// </summary>
        private readonly Dictionary<TableId, SchemaDynamicInfo> _schemaDynamicInfoDic = new Dictionary<TableId, SchemaDynamicInfo>();

        public CalculationStatusManager CalculationStatusManager { get; }

        /// <summary>
        /// dbApiHelper may be null, in which case GetGlobalUtcNowAsync falls back to the local
        /// clock.
        /// </summary>
        public DbCommon(IImplDatabase implDb, DbApiHelper dbApiHelper, DbConnectionThread connectionThread, Action<string, Exception> writeErrorLogAction, UserControlDbInfoContent userControlDbInfo)
        {
            _implDb = implDb;
            _dbApiHelper = dbApiHelper;
            _connectionThread = connectionThread;
            _writeErrorLogAction = writeErrorLogAction;
            _userControlDbInfo = userControlDbInfo;
            CalculationStatusManager = new CalculationStatusManager(implDb);
        }

        public void ChangeToStandalone()
        {
            _userControlDbInfo = null;
        }

        public void WriteErrorLog(string msg, Exception e)
        {
            _writeErrorLogAction?.Invoke(msg, e);
        }

        public void InvokeRecordIndexUpdated(RecordIndexManager manager)
        {
            RecordIndexUpdated?.Invoke(manager, EventArgs.Empty);
        }

        /// <summary>
        /// Passing null removes the named index. Otherwise the dictionary is stored by reference
        /// and replaces any earlier one with the same name, so later edits made by the caller show
        /// through GetRecordIndexFieldIdSet.
        /// </summary>
        public void SetRecordIndex(string name, IDictionary<TableId, HashSet<FieldId>> fieldDictionary)
        {
            if (fieldDictionary == null)
            {
                _recordIndexFieldDictionary.Remove(name);
            }
            else
            {
                _recordIndexFieldDictionary[name] = fieldDictionary;
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed outside DEBUG
        /// builds; it passes every table id and field id in the dictionary through GetTable and
        /// GetField and discards the results.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyIndexFieldDictionary(IDictionary<TableId, HashSet<FieldId>> fieldDictionary)
        {
            foreach (var kvp in fieldDictionary)
            {
                var table = _implDb.GetTable(kvp.Key);
                foreach (var fieldId in kvp.Value)
                {
                    table.GetField(fieldId);
                }
            }
        }

        /// <summary>
        /// Also DEBUG-only; it reads the name of a table that is not deleted and calls CanMakeIndex
        /// on a non-null field, discarding both results.
        /// </summary>
        [Conditional("DEBUG")]
        private static void VerifyIndexField(IField field, ITable table)
        {
            if (!table.IsDeleted)
            {
                _ = table.Name;
            }

            field?.CanMakeIndex();
        }

        /// <summary>
        /// Unions the field ids listed for tableId across every named record index. For example,
        /// index A with {f1,f2} and index B with {f2,f3} give {f1,f2,f3}; a table that is in no
        /// index gives an empty set. Each call returns a new set.
        /// </summary>
        public HashSet<FieldId> GetRecordIndexFieldIdSet(TableId tableId)
        {
            var result = new HashSet<FieldId>();
            foreach (var dic in _recordIndexFieldDictionary.Values)
            {
                if (dic.TryGetValue(tableId, out var hashSet))
                {
                    result.AddRange(hashSet);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a copy, or an empty set for a table that the last UpdateDynamicFieldInfo did not
        /// see.
        /// </summary>
        public HashSet<FieldId> GetDynamicFieldSet(TableId tableId)
        {
            if (_dynamicFieldIdDic.TryGetValue(tableId, out var set))
            {
                return new HashSet<FieldId>(set);
            }

            return new HashSet<FieldId>();
        }

        /// <summary>
        /// Rebuilds the dynamic field sets first, then stamps every known table's SchemaDynamicInfo
        /// with dbAge.
        /// </summary>
        internal void UpdateDynamicInfo(long dbAge)
        {
            UpdateDynamicFieldInfo();
            UpdateDynamicAge(dbAge);
        }

        /// <summary>
        /// 現在のスキーマから、動的プロパティをワークテーブルに持つ必要性があるフィールドを再検出し、内部情報を更新します。
        /// </summary>
        private void UpdateDynamicFieldInfo()
        {
            var dynamicFieldIdDic = new Dictionary<TableId, HashSet<FieldId>>();
            // The new map is swapped in at the end, so tables no longer in TableIds also drop out
            // of _dynamicFieldIdDic.
            foreach (var tableId in _implDb.TableIds)
            {
                var set = new HashSet<FieldId>();
                var dic = new Dictionary<BandId, List<FieldId>>();
                // Each field goes through AddDynamicField, which throws
                // ArgumentOutOfRangeException on an unknown data type; that aborts the rebuild and
                // leaves the previous map in place.
                _implDb.GetTable(tableId).Schema.ProcessFields(field => AddDynamicField(field, set, dic));
                dynamicFieldIdDic[tableId] = set;
            }

            _dynamicFieldIdDic = dynamicFieldIdDic;
        }

        private void UpdateDynamicAge(long dbAge)
        {
            // Starts with every table that already has info; tables still in TableIds are removed
            // as they are updated, and the rest, known only from earlier updates, are refreshed
            // afterwards through GetTable as well.
            var noUpdateIdSet = new HashSet<TableId>(_schemaDynamicInfoDic.Keys);
            foreach (var tableId in _implDb.TableIds)
            {
                UpdateSchemaDynamicInfo(dbAge, tableId);
                noUpdateIdSet.Remove(tableId);
            }

            foreach (var tableId in noUpdateIdSet)
            {
                UpdateSchemaDynamicInfo(dbAge, tableId);
            }
        }

        private void UpdateSchemaDynamicInfo(long dbAge, TableId tableId)
        {
            if (!_schemaDynamicInfoDic.TryGetValue(tableId, out var info))
            {
                _schemaDynamicInfoDic[tableId] = info = new SchemaDynamicInfo();
            }

            var schema = _implDb.GetTable(tableId).Schema;
            info.Update(schema, dbAge);
        }

        /// <summary>
        /// Returns 0 for a table that was never passed through UpdateSchemaDynamicInfo.
        /// </summary>
        public long GetSchemaDynamicAge(TableId tableId)
        {
            if (_schemaDynamicInfoDic.TryGetValue(tableId, out var info))
            {
                return info.DynamicAge;
            }
            return 0;
        }

        /// <summary>
        /// Collects TableLink, AutoLink and Calculation fields, skips the four plain value types,
        /// and throws on any other data type.
        /// </summary>
        private static void AddDynamicField(IField field, ISet<FieldId> set, Dictionary<BandId, List<FieldId>> dic)
        {
            switch (field.DataType)
            {
                case DataType.ShortText:
                case DataType.LongText:
                case DataType.Number:
                case DataType.DateTime:
                    break;
                case DataType.TableLink:
                case DataType.AutoLink:
                case DataType.Calculation:
                    set.Add(field.Id);
                    AddField(dic, field);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Groups field ids by band id, creating each band's list on first use.
        /// </summary>
        private static void AddField(Dictionary<BandId, List<FieldId>> dic, IField field)
        {
            var bandId = field.Band.Id;
            if (!dic.TryGetValue(bandId, out var list))
            {
                dic[bandId] = list = new List<FieldId>();
            }

            list.Add(field.Id);
        }

        /// <summary>
        /// Passes the current bytes as they are, which may still be null.
        /// </summary>
        public AutoNumberProvidedContent GetAutoNumber()
        {
            return AutoNumberProvidedContent.Get(AutoNumberBytes);
        }

        public void SetAutoNumber(byte[] autoNumberBytes)
        {
            AutoNumberBytes = autoNumberBytes;
        }

        /// <summary>
        /// Without a DbApiHelper the local clock is used; otherwise the server's time is awaited.
        /// </summary>
        public async Task<DateTime> GetGlobalUtcNowAsync()
        {
            if (_dbApiHelper == null) return DateTime.UtcNow;

            return await _dbApiHelper.GetUtcNow();
        }

        /// <summary>
        /// The scope lasts until the returned object is disposed.
        /// </summary>
        public IDisposable BeginToSuppressDataChanged()
        {
            return _suppressDataChanged.Begin();
        }

        public bool IsSuppressDataChanged()
        {
            return _suppressDataChanged.IsSuppress();
        }

        public void SetUniqueProperties(DbUniquePropertiesContent uniqueProperties)
        {
            _uniqueProperties = uniqueProperties;
        }

        /// <summary>
        /// Returns a JSON round-trip copy, so callers cannot change the stored properties.
        /// </summary>
        public DbUniquePropertiesContent GetUniqueProperties()
        {
            return JsonUtility.SerializingClone(_uniqueProperties);
        }

        /// <summary>
        /// Unlike GetUniqueProperties, this creates the stored properties on first use.
        /// </summary>
        public long GetBinaryDataId(string categoryName)
        {
            _uniqueProperties ??= new DbUniquePropertiesContent();
            return _uniqueProperties.GetBinaryDataId(categoryName);
        }

        /// <summary>
        /// For a database that is not shared, this returns an already-completed task and starts no
        /// work. Otherwise it starts a background refresh without a session restart; the refresh
        /// does nothing once the local age is at or above thresholdAge.
        /// </summary>
        public Task UpdateShareDb(long thresholdAge)
        {
            if (!_implDb.IsShare()) return Task.FromResult(false);

            return _connectionThread.CheckAndUpdateDbTask(thresholdAge, restart: false);
        }

        public bool HasEditorValue(long age)
        {
            // This is a lifted comparison: when _userControlDbInfo is null the result is false,
            // and otherwise it is true when the editor start age is at or below age.
            return _userControlDbInfo?.UserControlStartDbAge <= age;
        }
    }
}
