/*
 * Collects pending changes to tables, value lists, schemas, records and record order in separate
 * lists, then validates them, gives them IDs, applies them to the database and serializes them.
 * Callers queue changes through the Adding/Deleting/Changing/Updating methods, which are all
 * guarded by ValidateChanging. Check freezes the transaction by recording the database age,
 * processes auto-numbering, and runs existence, schema, value-list, record and uniqueness checks;
 * if any check throws, it puts back the rewritten auto-number values. AssignData gives pending
 * additions an age, an editor and IDs and moves them to the assigned lists, and Apply then writes
 * everything into the database in a fixed order. WriteContent and ReadContent carry the same
 * contents through TransactionSerializer. Auto-number state comes either from a byte blob or from
 * a list of next-value entries, and the setters refuse to mix the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WebApiCommon;
using WebApiCommon.Db;
using DataStructure.AutoNumber;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Keys;
using DataStructure.Serialization;

namespace DataStructure.Impl.Simple
{
    /// <summary>
    /// Simple 実装のトランザクションです。
    /// </summary>
    internal class SimpleTransaction : IImplTransaction, ITransaction
    {
        /// <summary>
        /// The database that checks read from and that Apply writes into; it also supplies
        /// Restriction and the Common store.
        /// </summary>
        private readonly SimpleDatabase _db;
        /// <summary>
        /// Entries from SetAutoNumberNextValue. Any entry here makes HasContents true and blocks
        /// SetAutoNumberInfo.
        /// </summary>
        private readonly List<AutoNumberNextValueInfo> _autoNumberNextValueList = new List<AutoNumberNextValueInfo>();
        private readonly AutoNumber.AutoNumberProvider _autoNumberProvider;
        /// <summary>
        /// Holder kept by the last ProcessAutoNumber. RestoreRewrite clears it, HasMutableData
        /// reports whether it is set, and WriteContent passes it to WriteTable.
        /// </summary>
        private AutoNumber.AutoNumberContentHolder _autoNumberHolder;
        /// <summary>
        /// Raw auto-number info from SetAutoNumberInfo. While it is non-null,
        /// SetAutoNumberNextValue throws.
        /// </summary>
        private byte[] _autoNumberInfo;
        /// <summary>
        /// A set, so adding the same lock number twice keeps a single entry.
        /// </summary>
        private readonly HashSet<EditLockNo> _editLockNoSet = new HashSet<EditLockNo>();
        /// <summary>
        /// Assigned lists hold items that already carry IDs; AssignData moves items here from the
        /// matching pending "adding" list.
        /// </summary>
        private readonly List<SimpleTable> _assignedAddingTableList = new List<SimpleTable>();
        private readonly List<SimpleTable> _addingTableList = new List<SimpleTable>();
        private readonly List<TableId> _deletingTableIdList = new List<TableId>();
        private readonly List<TableInfo> _changingTableInfoList = new List<TableInfo>();
        private readonly List<ValueListIdAndData> _assignedAddingValueListDataList = new List<ValueListIdAndData>();
        private readonly List<ValueListIdAndData> _addingValueListDataList = new List<ValueListIdAndData>();
        private readonly List<ValueListId> _deletingValueListIdList = new List<ValueListId>();
        /// <summary>
        /// Keyed by ID, so a second ChangingValueList call for the same list replaces the earlier
        /// data.
        /// </summary>
        private readonly Dictionary<ValueListId, ValueListData> _changingValueListDataDic = new Dictionary<ValueListId, ValueListData>();
        private readonly List<SimpleSchema> _updatingSchemaList = new List<SimpleSchema>();
        private readonly TableIdAndRecordList<SimpleRootRecord> _assignedAddingRecordList = new TableIdAndRecordList<SimpleRootRecord>();
        private readonly TableIdAndRecordList<SimpleRootRecord> _addingRecordList = new TableIdAndRecordList<SimpleRootRecord>();
        private readonly TableIdAndRecordList<SimpleRootRecord> _updatingRecordList = new TableIdAndRecordList<SimpleRootRecord>();
        private readonly List<TableIdAndRecordId> _deletingRecordIdList = new List<TableIdAndRecordId>();
        private readonly List<RecordOrdering.RecordOrderInfo> _updatingRecordOrderList = new List<RecordOrdering.RecordOrderInfo>();
        /// <summary>
        /// Negative until the first Check, which stores the database age here; from then on
        /// ValidateChanging rejects every further change.
        /// </summary>
        private long _checkedAge = -1;

        /// <summary>
        /// コミットでエラーが発生したとき、メッセージを表示するか。
        /// </summary>
        public string CommitErrorMessage { get; set; }

        /// <summary>
        /// 結果を返す際のステータス。
        /// </summary>
        public DbResponseOption ResponseOption { get; set; }

        /// <summary>
        /// データベースを取得します。
        /// </summary>
        public IDatabase Db
        {
            // Exposes the concrete SimpleDatabase through the IDatabase interface.
            get { return _db; }
        }

        /// <summary>
        /// 1つでもロック対象があったら true を返します。オンラインではサービス起動時に毎回何もないトランザクションを送信するのに付き合わないように
        /// true を返します。
        /// </summary>
        public bool HasContents
        {
            get
            {
                // Only lock numbers and auto-number next values are counted, so queued table,
                // schema or record changes with no lock number still give false.
                return _editLockNoSet.Count > 0 || _autoNumberNextValueList.Any();
            }
        }

        private Restriction Restriction
        {
            // Limits used by CheckSchema for band field counts and by CheckRecordData for total
            // and child record counts.
            get { return _db.Restriction; }
        }

        /// <summary>
        /// このトランザクションのためのインスタンスを生成します。
        /// </summary>
        public SimpleTransaction(SimpleDatabase database)
        {
            _db = database;
            // One provider per transaction. PrepareAutoNumber registers tables and records with
            // it, Provide runs during ProcessAutoNumber, and PutBack runs in RestoreRewrite.
            _autoNumberProvider = new AutoNumber.AutoNumberProvider(database);
        }

        /// <summary>
        /// ロック情報を追加します。
        /// </summary>
        public void AddLockNo(EditLockNo editLockNo)
        {
            _editLockNoSet.Add(editLockNo);
        }

        /// <summary>
        /// ロック情報を取得します。
        /// </summary>
        public EditLockNo[] GetLockNos()
        {
            // Returns a copy, so callers cannot change the set. The enumeration order of a HashSet
            // is not defined.
            return _editLockNoSet.ToArray();
        }

        /// <summary>
        /// 必要なロック情報を返します。
        /// </summary>
        public LockInfo GetNecessaryLock()
        {
            // Builds the list of tables, value lists and records that must be locked for this
            // transaction's changes.
            var lockInfo = new LockInfo(_db);

            if (_addingTableList.Count > 0)
            {
                // New tables have no ID before AssignData, so any table addition locks
                // TableId.Empty.
                lockInfo.AddTable(TableId.Empty);
            }
            lockInfo.AddTables(_deletingTableIdList);
            // Tables are locked for deletion, property changes, schema updates and record-order
            // updates alike.
            lockInfo.AddTables(_changingTableInfoList.Select(info => info.TableId));

            lockInfo.AddTables(_updatingSchemaList.Select(schema => schema.Table.Id));
            lockInfo.AddTables(_updatingRecordOrderList.Select(info => info.TableId));

            if (_addingValueListDataList.Count > 0)
            {
                // Value-list additions likewise lock ValueListId.Empty, because they have no ID
                // until AssignData.
                lockInfo.AddValueList(ValueListId.Empty);
            }
            lockInfo.AddValueLists(_deletingValueListIdList);
            lockInfo.AddValueLists(_changingValueListDataDic.Keys);

            // Record locks cover pending added records, updated records and deleted record IDs;
            // the assigned-adding record list is not included.
            lockInfo.AddRecords(_addingRecordList.Select(item => new TableIdAndRecordId(item.TableId, item.Record.Id)));
            lockInfo.AddRecords(_updatingRecordList.Select(item => new TableIdAndRecordId(item.TableId, item.Record.Id)));
            lockInfo.AddRecords(_deletingRecordIdList);

            return lockInfo;
        }

        /// <summary>
        /// Returns the holder cached by ProcessAutoNumber if one is set. Otherwise it builds a new
        /// holder from the blob or the next-value list, and returns null when neither was supplied.
        /// After RestoreRewrite, Apply and WriteContent therefore get a new, unprocessed holder.
        /// </summary>
        private AutoNumber.AutoNumberContentHolder GetAutoNumberHolder()
        {
            if (_autoNumberHolder != null)
            {
                return _autoNumberHolder;
            }

            // 古い API から新規設定している場合は AutoNumberInfo を含んでいる
            // 新しい API から新規設定している場合は AutoNumberInfo が無く、AutoNumberNextValueList を含んでいる
            if (_autoNumberInfo != null || _autoNumberNextValueList.Any())
            {
                return new AutoNumber.AutoNumberContentHolder(_autoNumberInfo, _autoNumberNextValueList, _db);
            }

            return null;
        }

        public void Check(TransactionCheckType checkType)
        {
            var firstCheck = _checkedAge < 0;
            _checkedAge = _db.Age;
            if (firstCheck)
            {
                // Preparation runs only on the first Check, so later checks do not register the
                // same tables and records with the provider again.
                PrepareAutoNumber();
            }

            try
            {
                // Auto-numbering runs before the other checks, so the record and uniqueness checks
                // see the provided numbers.
                ProcessAutoNumber(checkType);
                CheckExistence();
                CheckSchemata();
                CheckValueLists();
                CheckRecordData();
                CheckUniq();
            }
            catch
            {
                // rewrite 自動採番用に書き換えた ValueList の値を、rewrite 復元の際と同じタイミングで戻さないといけないので、
                // throw する可能性があるメソッドが呼び終わっているタイミングでこの Catch で元に戻す。
                RestoreRewrite();
                // Rethrows the original exception after the restore, keeping its stack trace.
                throw;
            }
        }

        /// <summary>
        /// 一時的に書き換えていた値を元に戻します。
        /// </summary>
        public void RestoreRewrite()
        {
            // PutBack undoes the provider's rewrites. Dropping the holder makes HasMutableData
            // false and makes GetAutoNumberHolder rebuild it next time.
            _autoNumberProvider.PutBack();
            _autoNumberHolder = null;
        }

        /// <summary>
        /// 自動採番情報を保持しているかを返します。
        /// </summary>
        public bool HasMutableData()
        {
            // True from a ProcessAutoNumber that kept a non-null holder until the next
            // RestoreRewrite.
            return _autoNumberHolder != null;
        }

        private void PrepareAutoNumber()
        {
            // Only pending added tables, pending added records and updated records are registered;
            // the assigned lists are not.
            _addingTableList.ForEach(table => _autoNumberProvider.PrepareTable(table));
            _addingRecordList.ForEach(pair => _autoNumberProvider.PrepareRecord(pair.TableId, pair.Record));
            _updatingRecordList.ForEach(pair => _autoNumberProvider.PrepareRecord(pair.TableId, pair.Record));
        }

        private void ProcessAutoNumber(TransactionCheckType checkType)
        {
            // Cleared first, so an exception in Provide leaves no holder from an earlier check.
            _autoNumberHolder = null;

            // The holder may be null here when no auto-number info was supplied; it is passed to
            // Provide in that state.
            var holder = GetAutoNumberHolder();
            switch (checkType)
            {
                // Temp and Real differ only in the flag given to Provide. Both then jump to
                // CheckOnly, which stores the result. Example: with RealRewriteAndCheck, holder =
                // Provide(holder, true), and that value is kept if it is not null.
                case TransactionCheckType.TempRewriteAndCheck:
                    holder = _autoNumberProvider.Provide(holder, false);
                    goto case TransactionCheckType.CheckOnly;
                case TransactionCheckType.RealRewriteAndCheck:
                    holder = _autoNumberProvider.Provide(holder, true);
                    goto case TransactionCheckType.CheckOnly;
                // CheckOnly keeps the holder as GetAutoNumberHolder returned it, without calling
                // the provider.
                case TransactionCheckType.CheckOnly:
                    if (null != holder)
                    {
                        _autoNumberHolder = holder;
                    }
                    break;
                default:
                    // Any other enum value throws, naming the parameter.
                    throw new ArgumentOutOfRangeException("checkType");
            }
        }

        private void CheckExistence()
        {
            // Only changes that refer to existing objects are checked; additions have nothing to
            // look up yet.
            _deletingTableIdList.ForEach(CheckTableExistence);
            _changingTableInfoList.ForEach(info => CheckTableExistence(info.TableId));
            _updatingSchemaList.ForEach(schema => CheckTableExistence(schema.Table.Id));
            _updatingRecordOrderList.ForEach(info => CheckTableExistence(info.TableId));

            _deletingValueListIdList.ForEach(CheckValueListExistence);
            foreach (var valueListId in _changingValueListDataDic.Keys)
            {
                CheckValueListExistence(valueListId);
            }

            // Updated and deleted records need both their table and the record itself to still
            // exist.
            _updatingRecordList.ForEach(pair => CheckRecordExistence(pair.TableId, pair.Record.Id));
            _deletingRecordIdList.ForEach(pair => CheckRecordExistence(pair.TableId, pair.RecordId));
        }

        private void CheckTableExistence(TableId tableId)
        {
            // The table exists but is marked deleted; this raises TableException.
            var table = _db.GetTable(tableId);
            if (table.IsDeleted)
            {
                throw new TableException("対象のテーブルは存在しません。");
            }
        }

        private void CheckValueListExistence(ValueListId valueListId)
        {
            var valueList = _db.GetValueList(valueListId);
            if (valueList.IsDeleted)
            {
                throw new ValueListException("対象の値リストは存在しません。");
            }
        }

        private void CheckRecordExistence(TableId tableId, RecordId recordId)
        {
            // The table is checked first, so a record in a deleted table reports the table error
            // and not the record error.
            var table = _db.GetTable(tableId);
            if (table.IsDeleted)
            {
                throw new TableException("対象のテーブルは存在しません。");
            }
            var record = table.GetRecord(recordId);
            if (record.IsDeleted)
            {
                // No field or record is attached to this error, only its type.
                throw new RecordException(RecordException.ErrorType.NonExistenceRecord, null, null);
            }
        }

        private void CheckSchemata()
        {
            // Schemas are validated only when tables are added or schemas updated; record or
            // value-list changes alone skip this step.
            if (_addingTableList.Count == 0 && _updatingSchemaList.Count == 0)
            {
                return;
            }

            // Starts from every current table's schema and then overrides it with the pending
            // updated schemas, so link checks see the schema set as it would be after commit.
            // Added tables are checked but are not put into this map.
            var schemaDic = _db.TableIds.ToDictionary(id => id, id => _db.GetTable(id).Schema);
            foreach (var schema in _updatingSchemaList)
            {
                schemaDic[schema.Table.Id] = schema;
            }

            // Maps (link table, link field) to the fields elsewhere that copy from that target.
            var refFieldDic = new Dictionary<TableIdAndFieldId, List<IField>>();

            // Reference fields are gathered only from the schemas in schemaDic.
            AddRefFields(schemaDic.Values, refFieldDic);

            foreach (var addingTable in _addingTableList)
            {
                CheckSchema(addingTable.Schema, schemaDic, refFieldDic);
            }
            foreach (var updatingSchema in _updatingSchemaList)
            {
                CheckSchema(updatingSchema, schemaDic, refFieldDic);
            }
        }

        /// <summary>
        /// Groups every AutoLink field, and every TableLink field with auto input, by the table and
        /// field it links to. Example: field F in table A with LinkTableId B and LinkFieldId X is
        /// added to the list under key (B, X).
        /// </summary>
        private static void AddRefFields(IEnumerable<ISchema> schemata, Dictionary<TableIdAndFieldId, List<IField>> refFieldDic)
        {
            foreach (var schema in schemata)
            {
                foreach (var band in schema.GetAllBands())
                {
                    foreach (var field in band.GetFields())
                    {
                        // Every other data type, and TableLink fields without auto input, are
                        // skipped.
                        if (!(field.DataType == DataType.AutoLink ||
                            (field.DataType == DataType.TableLink && field.LinkInfo.IsAutoInput)))
                        {
                            continue;
                        }

                        var key = new TableIdAndFieldId(field.LinkInfo.LinkTableId, field.LinkInfo.LinkFieldId);
                        List<IField> list;
                        if (!refFieldDic.TryGetValue(key, out list))
                        {
                            // Creates the list the first time a target key is seen.
                            refFieldDic[key] = list = new List<IField>();
                        }
                        list.Add(field);
                    }
                }
            }
        }

        /// <summary>
        /// Throws SchemaErrorException or RestrictionException at the first violation. For each
        /// band, the passes run in a fixed order: names, field count, field names, formats and
        /// auto-number, links, reference targets, then calculation settings.
        /// </summary>
        private void CheckSchema(ISchema schema, Dictionary<TableId, ISchema> schemaDic, Dictionary<TableIdAndFieldId, List<IField>> refFieldDic)
        {
            // スキーマが影響を受ける場合はチェック
            // (テーブルの追加・削除、自分自身のカスタマイズ、リンク参照のスキーマ変更に伴う影響)
            var captionField = schema.GetField(schema.CaptionFieldId);
            // A caption field must exist in the schema and must be able to act as a caption; the
            // missing case is reported on the root band.
            if (captionField == null)
            {
                throw new SchemaErrorException(schema, schema.RootBand, SchemaErrorType.NoCaptionField);
            }
            if (!captionField.CanBeCaption())
            {
                throw new SchemaErrorException(schema, captionField, SchemaErrorType.CaptionFieldError);
            }

            foreach (var band in schema.GetAllBands())
            {
                // Only the root band (empty ParentId) may have no name; every child band needs
                // one.
                if (!band.ParentId.IsEmpty && string.IsNullOrEmpty(band.Name))
                {
                    throw new SchemaErrorException(schema, band, SchemaErrorType.EmptyBandName);
                }

                // Names must be unique only among the children of one band. The set uses the
                // default string comparer, so the comparison is case-sensitive.
                var bandNames = new HashSet<string>();
                foreach (var childBand in band.GetChildren())
                {
                    var name = childBand.Name;
                    if (bandNames.Contains(name))
                    {
                        throw new SchemaErrorException(schema, childBand, SchemaErrorType.DuplicatedBandName);
                    }
                    bandNames.Add(name);
                }

                // A band must have between 1 and BandFieldCount field IDs. Example: with a limit
                // of 100, a band with 101 IDs throws RestrictionException.
                var fieldIdCount = band.FieldIds.Length;
                if (fieldIdCount == 0)
                {
                    throw new SchemaErrorException(schema, band, SchemaErrorType.NoFieldInBand);
                }
                if (fieldIdCount > this.Restriction.BandFieldCount)
                {
                    throw new RestrictionException(Restriction, Restriction.Type.BandFieldCount);
                }

                foreach (var field in band.GetFields())
                {
                    // All names are tested for emptiness before duplicates, so an empty name is
                    // reported as EmptyFieldName, not as a duplicate.
                    if (string.IsNullOrEmpty(field.Name))
                    {
                        throw new SchemaErrorException(schema, field, SchemaErrorType.EmptyFieldName);
                    }
                }

                // Field names must be unique within one band, compared case-sensitively.
                var fieldNames = new HashSet<string>();
                foreach (var field in band.GetFields())
                {
                    var name = field.Name;
                    if (fieldNames.Contains(name))
                    {
                        throw new SchemaErrorException(schema, field, SchemaErrorType.DuplicatedFieldName);
                    }
                    fieldNames.Add(name);
                }

                foreach (var field in band.GetFields())
                {
                    // The data format must be one of those supported by the field's actual data
                    // type.
                    if (!DataTypeDefines.GetSupportFormats(field.GetActualDataType()).Contains(field.DataFormat))
                    {
                        throw new SchemaErrorException(schema, field, SchemaErrorType.DataFormatError);
                    }
                    if (field.IsCalculationAutoInput() && !DataTypeDefines.SupportsCalculationAutoInput(field.DataType))
                    {
                        throw new SchemaErrorException(schema, field, SchemaErrorType.NotSupportedCalculationAutoInput);
                    }
                    // An auto-number field needs a data type that supports it, must be
                    // single-valued and must not use a value list.
                    if (field.IsAutoNumber)
                    {
                        if (!DataTypeDefines.SupportsAutoNumber(field.DataType))
                        {
                            throw new SchemaErrorException(schema, field, SchemaErrorType.NotSupportedAutoNumber);
                        }
                        if (field.IsMultiValue)
                        {
                            throw new SchemaErrorException(schema, field, SchemaErrorType.MultiValueWithAutoNumber);
                        }
                        if (!field.ValueListId.IsEmpty)
                        {
                            throw new SchemaErrorException(schema, field, SchemaErrorType.ValueListWithAutoNumber);
                        }
                    }
                }

                // Link fields are checked against schemaDic, so they are validated against pending
                // updated schemas.
                foreach (var field in band.GetFields())
                {
                    if (field.DataType == DataType.AutoLink ||
                        (field.DataType == DataType.TableLink && field.LinkInfo.IsAutoInput))
                    {
                        CheckAutoLinkOrAutoInputField(schema, schemaDic, field);
                    }
                }

                // A field that some link field copies from must satisfy the reference rules in
                // CheckRefField.
                foreach (var field in band.GetFields())
                {
                    var key = new TableIdAndFieldId(schema.Table.Id, field.Id);
                    List<IField> fields;
                    if (refFieldDic.TryGetValue(key, out fields))
                    {
                        CheckRefField(schema, field, fields);
                    }
                }

                foreach (var field in band.GetFields())
                {
                    // Calculation settings are checked per field by the schema itself.
                    schema.CheckCalculationSetting(field);
                }
            }
        }

        /// <summary>
        /// The source field must be in the same schema, not calculated and not multi-valued. The
        /// link field must be found through schemaDic and must not be calculated, and the two data
        /// types must be equal.
        /// </summary>
        private static void CheckAutoLinkOrAutoInputField(ISchema schema, Dictionary<TableId, ISchema> schemaDic, IField field)
        {
            var sourceField = schema.GetField(field.LinkInfo.SourceFieldId);
            if (sourceField == null)
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.NoSourceField);
            }
            if (sourceField.IsCalculated())
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.SourceFieldIsCalculated);
            }
            if (sourceField.IsMultiValue)
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.SourceFieldIsMultiValue);
            }

            ISchema linkSchema;
            // An unknown link table leaves linkSchema null, which ends up as NoLinkField.
            schemaDic.TryGetValue(field.LinkInfo.LinkTableId, out linkSchema);
            var linkField = (linkSchema != null ? linkSchema.GetField(field.LinkInfo.LinkFieldId) : null);
            if (linkField == null)
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.NoLinkField);
            }
            if (linkField.IsCalculated())
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.LinkFieldIsCalculated);
            }

            if (sourceField.DataType != linkField.DataType)
            {
                throw new SchemaErrorException(schema, field, SchemaErrorType.LinkDataTypeMismatch);
            }
        }

        /// <summary>
        /// refField is a link target. It must not be calculated, and every linking field's source
        /// must have the same data type as it; the error is reported against the target's schema.
        /// </summary>
        private static void CheckRefField(ISchema schema, IField refField, ICollection<IField> linkFields)
        {
            if (linkFields.Count == 0)
            {
                return;
            }
            if (refField.IsCalculated())
            {
                throw new SchemaErrorException(schema, refField, SchemaErrorType.RefFieldIsCalculated);
            }

            foreach (var linkField in linkFields)
            {
                // The source field is read from the linking field's own table and not from
                // schemaDic; a missing source is skipped here.
                var sourceField = linkField.GetTable().GetField(linkField.LinkInfo.SourceFieldId);
                if (sourceField != null &&
                    sourceField.DataType != refField.DataType)
                {
                    throw new SchemaErrorException(schema, refField, SchemaErrorType.RefFieldDataTypeMismatch);
                }
            }
        }

        private void CheckValueLists()
        {
            // Starts from the names of all existing lists and removes the names of deleted and
            // changed lists. A deleted list's name can then be reused, and a changed list can keep
            // its own name. Example: with lists "A" and "B", deleting A and adding a new "A"
            // passes.
            var nameSet = new HashSet<string>(Db.GetValueListNames());
            _deletingValueListIdList.ForEach(id => nameSet.Remove(Db.GetValueListName(id)));
            _changingValueListDataDic.Keys.ToList().ForEach(id => nameSet.Remove(Db.GetValueListName(id)));

            // Added and changed data share one name set, so two new lists with the same name, or a
            // new and a renamed one, collide.
            CheckValueList(nameSet, _addingValueListDataList.Select(pair => pair.Data));
            CheckValueList(nameSet, _changingValueListDataDic.Values);
        }

        /// <summary>
        /// For each entry: the name must be non-empty, the name must be new to the set (Add returns
        /// false on a duplicate), and the values must be non-null and non-empty. The array type
        /// must match the data type.
        /// </summary>
        private static void CheckValueList(ISet<string> nameSet, IEnumerable<ValueListData> valueListDataList)
        {
            foreach (var valueListData in valueListDataList)
            {
                if (string.IsNullOrEmpty(valueListData.Name))
                {
                    throw new ValueListException("名前を指定して下さい。");
                }
                if (!nameSet.Add(valueListData.Name))
                {
                    throw new ValueListException(string.Format("名前「{0}」は重複しています。", valueListData.Name));
                }
                var values = valueListData.Values;
                if (values == null || values.Length == 0)
                {
                    throw new ValueListException("値を指定して下さい。");
                }
                // ShortText needs a string[] and Number a double[]; continue accepts the entry,
                // and break falls through to the type error. Any other data type throws
                // ArgumentOutOfRangeException instead.
                switch (valueListData.DataType)
                {
                    case DataType.ShortText:
                        if (values is String[])
                        {
                            continue;
                        }
                        break;
                    case DataType.Number:
                        if (values is Double[])
                        {
                            continue;
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                throw new ValueListException("データ型の指定が不正です。");
            }
        }

        private void CheckRecordData()
        {
            // Projected total = current records + records in added tables − records in deleted
            // tables + added records − deleted record IDs. Example: 1000 + 50 − 20 + 5 − 3 = 1032,
            // which must not exceed TotalRecordCount. The assigned-adding lists are not counted.
            var recordCount = Db.GetRecordCount() +
                              _addingTableList.Select(table => table.GetRecordCount()).Sum() -
                              _deletingTableIdList.Select(id => _db.GetTable(id).GetRecordCount()).Sum() +
                              _addingRecordList.Count -
                              _deletingRecordIdList.Count;
            if (recordCount > Restriction.TotalRecordCount)
            {
                throw new RestrictionException(Restriction, Restriction.Type.TotalRecordCount);
            }

            // Updated records are checked before added ones; each gets the child-count limit and
            // the required-field checks.
            _updatingRecordList.ForEach(CheckRecordDataInternal);
            _addingRecordList.ForEach(CheckRecordDataInternal);
        }

        private void CheckRecordDataInternal(TableIdAndRecord<SimpleRootRecord> pair)
        {
            // The traverser runs on each visited record. The returned count minus one, which
            // leaves out the root, must not exceed ChildRecordCount.
            var recordCount = pair.Record.TraverseChildren(CheckRecordDataTraverser) - 1;
            if (recordCount > this.Restriction.ChildRecordCount)
            {
                throw new RestrictionException(Restriction, Restriction.Type.ChildRecordCount);
            }
        }

        /// <summary>
        /// Only fields marked IsNotEmpty are checked, and the first empty one throws.
        /// </summary>
        private static void CheckRecordDataTraverser(IRecord record)
        {
            foreach (var field in record.Band.GetFields())
            {
                if (!field.IsNotEmpty)
                {
                    continue;
                }
                var cellObj = record.GetCell(field.Id, false);
                if (field.IsMultiValue)
                {
                    // A multi-value cell passes only as a non-empty array; null, a non-array value
                    // or a zero-length array throws EmptyCell.
                    var cellArray = cellObj as Array;
                    // リストの配列のサイズが必ず初期値が1つ入っているサイズになるように変更に伴いLengthが0の場合もエラーとする
                    if (cellArray != null && cellArray.Length != 0)
                    {
                        continue;
                    }

                    throw CreateEmptyError(field, record);
                }

                // A single-value cell is empty only when it is null; this check accepts any
                // non-null object.
                if (cellObj == null)
                {
                    throw CreateEmptyError(field, record);
                }
            }
        }

        /// <summary>
        /// Builds the EmptyCell error with the offending field and record.
        /// </summary>
        private static RecordException CreateEmptyError(IField field, IRecord record)
        {
            return new RecordException(RecordException.ErrorType.EmptyCell, field, record);
        }

        /// <summary>
        /// Uniqueness is checked in three parts: all records of each added table, the existing
        /// records converted to each updated schema, and the changed records of existing tables.
        /// </summary>
        private void CheckUniq()
        {
            foreach (var table in this._addingTableList)
            {
                var uniqManager = table.UniqManager;
                // When Renew(null) returns true, the added table's records are checked among
                // themselves and the manager is then cleared.
                if (uniqManager.Renew(null))
                {
                    var rootRecords = table.GetAllRecordIdList().Select(id => table.GetRecord(id)).ToArray();
                    uniqManager.Check(rootRecords, null);
                    uniqManager.Clear();
                }
            }

            foreach (var updatingSchema in this._updatingSchemaList)
            {
                // A temporary manager is renewed from the updated schema, and the table's records,
                // converted to that schema, are passed to its AddValues.
                var tmpUniqManager = new UniqManager(null);
                if (tmpUniqManager.Renew(updatingSchema))
                {
                    var realTable = updatingSchema.RealTable;
                    realTable.ConvertRecords(realTable.Schema as SimpleSchema, updatingSchema, tmpUniqManager.AddValues);
                }
            }

            // delDic holds the IDs leaving each table (deleted records and the old versions of
            // updated records), and addDic holds the updated and added records. An updated record
            // therefore appears in both.
            var delDic = new Dictionary<TableId, List<RecordId>>();
            var addDic = new Dictionary<TableId, List<IRootRecord>>();

            this._deletingRecordIdList.ForEach(pair => AddPair(pair.TableId, pair.RecordId, delDic));
            this._updatingRecordList.ForEach(pair => AddPair(pair.TableId, pair.Record.Id, delDic));
            foreach (var pair in this._updatingRecordList)
            {
                AddPair(pair, addDic);
            }
            this._addingRecordList.ForEach(pair => AddPair(pair, addDic));

            foreach (var pair in addDic)
            {
                var tableId = pair.Key;
                var addRecordList = pair.Value;
                var realTable = this._db.GetRealTable(tableId);

                List<RecordId> delRecordList;
                // delRecordList stays null for a table with no removals.
                delDic.TryGetValue(tableId, out delRecordList);

                realTable.UniqManager.Check(addRecordList, delRecordList);
            }
        }

        /// <summary>
        /// Appends to the per-table list, creating the list on first use of a table ID.
        /// </summary>
        private static void AddPair(TableId tableId, RecordId recordId, Dictionary<TableId, List<RecordId>> dic)
        {
            List<RecordId> list;
            if (!dic.TryGetValue(tableId, out list))
            {
                dic[tableId] = list = new List<RecordId>();
            }
            list.Add(recordId);
        }

        /// <summary>
        /// Same grouping as the overload above, but for record contents.
        /// </summary>
        private static void AddPair(TableIdAndRecord<SimpleRootRecord> pair, Dictionary<TableId, List<IRootRecord>> dic)
        {
            var tableId = pair.TableId;
            var record = pair.Record;
            List<IRootRecord> list;
            if (!dic.TryGetValue(tableId, out list))
            {
                dic[tableId] = list = new List<IRootRecord>();
            }
            list.Add(record);
        }

        /// <summary>
        /// 現在の自動採番情報をセットします。
        /// </summary>
        /// <param name="bytes">現在の自動採番情報。</param>
        public void SetAutoNumberInfo(byte[] bytes)
        {
            // Allowed only before Check, and refused once next-value entries exist.
            ValidateChanging();
            if (_autoNumberNextValueList.Any())
            {
                throw GetOperationError("SetAutoNumberInfo() と SetAutoNumberNextValue() を両方利用");
            }

            // A later call overwrites earlier bytes.
            _autoNumberInfo = bytes;
        }

        /// <summary>
        /// 現在の自動採番情報をセットします。
        /// 　ツリー形式の場合、ビュー/詳細内に新規レコード登録された親・子レコードの自動採番値を更新するのに必要です。
        /// </summary>
        /// <param name="table">自動採番を実行する指定テーブルです。</param>
        /// <param name="fieldId">自動採番を実行する指定フィールドです。</param>
        /// <param name="oldValue">元の自動採番情報。</param>
        /// <param name="newValue">新しい自動採番情報。</param>
        public void SetAutoNumberNextValue(ITable table, FieldId fieldId, double oldValue, double newValue)
        {
            // The mirror of SetAutoNumberInfo: refused once blob info has been set.
            ValidateChanging();
            if (null != _autoNumberInfo)
            {
                throw GetOperationError("SetAutoNumberNextValue() と SetAutoNumberInfo() を両方利用");
            }

            // Every call appends, so repeated calls for the same field add separate entries.
            _autoNumberNextValueList.Add(new AutoNumberNextValueInfo(table, fieldId, oldValue, newValue));
        }

        /// <summary>
        /// 新規に作成したテーブルを、 既に採番されているテーブル ID を割り当てて追加します。
        /// </summary>
        public void AssignedAddingTable(ITable addingTable)
        {
            ValidateChanging();
            var table = addingTable as SimpleTable;
            _assignedAddingTableList.Add(table);
            // A table that carries record order also queues an order update, which makes it appear
            // in the lock info and in the existence check.
            if (table.RecordOrder.HasOrderInfo)
            {
                var recordIds = table.RecordOrder.GetOrderedIds(table.Id);
                UpdatingRecordOrder(table.Id, recordIds);
            }
        }

        /// <summary>
        /// テーブルを追加します。
        /// </summary>
        public void AddingTable(ITable addingTable)
        {
            ValidateChanging();
            var table = addingTable as SimpleTable;
            // Goes to the pending list; AssignData gives it an ID later.
            _addingTableList.Add(table);
        }

        /// <summary>
        /// テーブルを削除します。
        /// </summary>
        public void DeletingTable(TableId tableId)
        {
            ValidateChanging();
            _deletingTableIdList.Add(tableId);
        }

        /// <summary>
        /// テーブルのプロパティを変更します。
        /// </summary>
        public void ChangingTableInfo(TableInfo info)
        {
            ValidateChanging();
            _changingTableInfoList.Add(info);
        }

        /// <summary>
        /// 新規に作成した値リストを、 既に採番されている値リスト ID を割り当てて追加します。
        /// </summary>
        public void AssignedAddingValueList(ValueListId valueListId, ValueListData addingData)
        {
            ValidateChanging();
            // Keeps the given ID, unlike AddingValueList, whose ID is filled in by AssignData.
            var pair = new ValueListIdAndData { Id = valueListId, Data = addingData };
            _assignedAddingValueListDataList.Add(pair);
        }

        /// <summary>
        /// 値リストを追加します。
        /// </summary>
        public void AddingValueList(ValueListData addingData)
        {
            ValidateChanging();
            var data = new ValueListIdAndData { Data = addingData };
            _addingValueListDataList.Add(data);
        }

        /// <summary>
        /// 値リストを削除します。
        /// </summary>
        public void DeletingValueList(ValueListId valueListId)
        {
            ValidateChanging();
            _deletingValueListIdList.Add(valueListId);
        }

        /// <summary>
        /// 値リストを変更します。
        /// </summary>
        public void ChangingValueList(ValueListId valueListId, ValueListData data)
        {
            ValidateChanging();
            _changingValueListDataDic[valueListId] = data;
        }

        /// <summary>
        /// スキーマを更新します。
        /// </summary>
        public void UpdatingSchema(ISchema updatingSchema)
        {
            ValidateChanging();
            var schema = updatingSchema as SimpleSchema;
            _updatingSchemaList.Add(schema);
        }

        /// <summary>
        /// 新規に作成したレコードを、 既に採番されているレコード ID を割り当てて追加します。
        /// </summary>
        public void AssignedAddingRecord(TableId tableId, IRootRecord addingRecord)
        {
            ValidateChanging();
            var record = addingRecord as SimpleRootRecord;
            _assignedAddingRecordList.AddElement(tableId, record);
        }

        /// <summary>
        /// レコードを追加します。
        /// </summary>
        public void AddingRecord(TableId tableId, IRootRecord addingRecord)
        {
            ValidateChanging();
            var record = addingRecord as SimpleRootRecord;
            _addingRecordList.AddElement(tableId, record);
        }

        /// <summary>
        /// レコードを更新します。
        /// </summary>
        public void UpdatingRecord(TableId tableId, IRootRecord updatingRecord)
        {
            ValidateChanging();
            var record = updatingRecord as SimpleRootRecord;
            _updatingRecordList.AddElement(tableId, record);
        }

        /// <summary>
        /// レコードを削除します。
        /// </summary>
        public void DeletingRecords(TableId tableId, IList<RecordId> deletingRecordIds)
        {
            ValidateChanging();
            // Empty IDs are dropped. Example: [Empty, 5] queues only record 5.
            _deletingRecordIdList.AddRange(deletingRecordIds.Where(recordId => !recordId.IsEmpty).Select(recordId => new TableIdAndRecordId(tableId, recordId)));
        }

        /// <summary>
        /// テーブル内のレコードの順序を変更します。
        /// </summary>
        public void UpdatingRecordOrder(TableId tableId, IList<RecordId> recordIds)
        {
            ValidateChanging();
            // ToArray takes a snapshot, so later changes to the caller's list do not affect the
            // queued order.
            var info = new RecordOrdering.RecordOrderInfo { TableId = tableId, Ids = recordIds.ToArray() };
            _updatingRecordOrderList.Add(info);
        }

        private void ValidateChanging()
        {
            // Any change after the first Check throws InvalidOperationException.
            if (_checkedAge >= 0)
            {
                throw GetOperationError("already fixed transaction.");
            }
        }

        /// <summary>
        /// Wraps the message in InvalidOperationException so callers can throw the result.
        /// </summary>
        private static InvalidOperationException GetOperationError(string msg)
        {
            return new InvalidOperationException(msg);
        }

        /// <summary>
        /// 仮に値を割り当てます。
        /// </summary>
        internal void AssignData(long age, AddedIdContent addedId = null, CommitterContent committer = null)
        {
            // When this age carries no editor values, the committer is dropped, so creation and
            // update users are derived without it.
            if (!_db.Common.HasEditorValue(age))
            {
                committer = null;
            }
            var creationUser = EditUser.GetCreationUser(committer);

            // Updated schemas take the new age.
            foreach (var schema in _updatingSchemaList)
            {
                schema.SetAge(age);
            }

            {
                // IDs run in sequence from the database's next table ID; with addedId, each index
                // takes the ID from addedId and Next() continues from it. Example: next ID 7 and
                // two tables with no addedId give 7 and 8.
                var tableId = _db.GetNextTableId();
                for (int i = 0, count = _addingTableList.Count; i < count; i++)
                {
                    var table = _addingTableList[i];

                    tableId = GetTableId(addedId, i, tableId);
                    table.SetAgeId(age, tableId);
                    table.SetInfoAge(age);
                    table.RealSchema.SetAge(age);
                    // Every record already inside an added table gets the age and the creation
                    // user.
                    foreach (var recordId in table.GetAllRecordIdList())
                    {
                        var record = table.GetRecord(recordId) as SimpleRootRecord;
                        record.SetAge(age);
                        record.SetEditor(creationUser);
                    }
                    tableId = tableId.Next();
                }
                // Moving the tables to the assigned list and clearing the pending list means a
                // second AssignData assigns nothing to them again.
                _assignedAddingTableList.AddRange(_addingTableList);
                _addingTableList.Clear();

                {
                    // Value lists get IDs the same way, from the next value-list ID or from
                    // addedId by index.
                    var valueListId = _db.GetNextValueListId();
                    for (int i = 0, count = _addingValueListDataList.Count; i < count; i++)
                    {
                        var pair = _addingValueListDataList[i];
                        valueListId = GetValueListId(addedId, i, valueListId);
                        pair.Id = valueListId;
                        valueListId = valueListId.Next();
                    }
                    _assignedAddingValueListDataList.AddRange(_addingValueListDataList);
                    _addingValueListDataList.Clear();

                    // Updated records get the age and an update user derived from the committer
                    // and their previous editor.
                    foreach (var item in _updatingRecordList)
                    {
                        var record = item.Record;
                        record.SetAge(age);
                        record.SetEditor(EditUser.GetUpdateUser(committer, record.Editor));
                    }

                    {
                        // A single assignor hands out the next record ID per table. It is called
                        // for every record even when addedId supplies the ID.
                        var assignor = new RecordIdAssignor(_db);
                        for (int i = 0, count = _addingRecordList.Count; i < count; i++)
                        {
                            var item = _addingRecordList[i];
                            var theTableId = item.TableId;
                            var record = item.Record;

                            var recordId = assignor.GetNextRecordId(theTableId);
                            // The index given to addedId is the record's position in the whole
                            // adding list, across all tables.
                            recordId = GetRecordId(addedId, theTableId, i, recordId);
                            record.SetId(recordId);
                            record.SetAge(age);
                            record.SetEditor(creationUser);
                        }
                        _assignedAddingRecordList.AddRange(_addingRecordList);
                        _addingRecordList.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Without addedId, the sequential ID passes through unchanged; otherwise the i-th table ID
        /// from addedId is resolved for this database.
        /// </summary>
        private TableId GetTableId(AddedIdContent addedId, int i, TableId orgTableId)
        {
            if (addedId == null)
            {
                return orgTableId;
            }

            var tableIdValue = addedId.GetTableId(i);
            return TableId.Get(_db, tableIdValue);
        }

        /// <summary>
        /// Same rule as GetTableId, for value-list IDs.
        /// </summary>
        private ValueListId GetValueListId(AddedIdContent addedId, int i, ValueListId orgValueListId)
        {
            if (addedId == null)
            {
                return orgValueListId;
            }

            var valueListIdValue = addedId.GetValueListId(i);
            return ValueListId.Get(_db, valueListIdValue);
        }

        /// <summary>
        /// Without addedId, keeps the assignor's ID; otherwise wraps the i-th record ID value from
        /// addedId.
        /// </summary>
        private RecordId GetRecordId(AddedIdContent addedId, TableId tableId, int i, RecordId orgRecordId)
        {
            if (addedId == null)
            {
                return orgRecordId;
            }

            var recordIdValue = addedId.GetRecordId(i);
            return new RecordId(recordIdValue);
        }

        /// <summary>
        /// 割り当てたデータをデータベースへ反映します。
        /// </summary>
        internal void Apply(long age, SharedContext context = null)
        {
            // Apply asks the holder for info with true and WriteContent with false; nothing is
            // stored when there is no holder or no info.
            var autoNumberInfo = GetAutoNumberHolder()?.GetAutoNumberInfo(true);
            if (autoNumberInfo != null)
            {
                _db.Common.SetAutoNumber(autoNumberInfo);
            }

            // Added tables are stored before the context actions and the schema updates run.
            foreach (var assignedAddingTable in _assignedAddingTableList)
            {
                _db.SetTable(assignedAddingTable);
            }
            // The context is optional; a null context is skipped.
            context?.PerformActions(_db);
            _updatingSchemaList.ForEach(ApplySchema);

            // Unique values are updated before ApplyRecord. DeleteUniqValues reads the record
            // still stored in the table, so it must run before SetRecord replaces the old version.
            _deletingRecordIdList.ForEach(DeleteUniqValues);
            _updatingRecordList.ForEach(DeleteUniqValues);
            _updatingRecordList.ForEach(AddUniqValues);
            _assignedAddingRecordList.ForEach(AddUniqValues);

            // Table deletion skips tables already marked deleted; added tables are then told they
            // are registered.
            _deletingTableIdList.ForEach(tableId => ApplyTableToDelete(tableId, age));
            foreach (var table in _assignedAddingTableList)
            {
                table.Registered();
            }
            _changingTableInfoList.ForEach(info => ApplyTableToChangeInfo(info, age));

            // Post-processing runs once if any table was added or deleted or any schema changed.
            if (_assignedAddingTableList.Count > 0 ||
                _deletingTableIdList.Count > 0 ||
                _updatingSchemaList.Count > 0)
            {
                _db.SchemaChangePostProcessing(age);
            }

            // VerifySchema is marked Conditional("DEBUG"), so these calls are omitted unless DEBUG
            // is defined.
            _updatingSchemaList.ForEach(schema => VerifySchema(schema));

            // Value lists are deleted, then changed, then added under their assigned IDs.
            _deletingValueListIdList.ForEach(id => ApplyValueListToDelete(id, age));
            foreach (var pair in _changingValueListDataDic)
            {
                ApplyValueList(pair.Key, pair.Value, age, false);
            }
            _assignedAddingValueListDataList.ForEach(pair => ApplyValueList(pair.Id.Value, pair.Data, age, true));

            // Records are deleted, then updated, then added; record order comes last, after all
            // records exist.
            _deletingRecordIdList.ForEach(pair => ApplyRecordToDelete(pair, age));
            _updatingRecordList.ForEach(pair => ApplyRecord(pair, true));
            _assignedAddingRecordList.ForEach(pair => ApplyRecord(pair, false));

            _updatingRecordOrderList.ForEach(info => ApplyRecordOrder(info, age));
        }

        /// <summary>
        /// Records marked deleted add no unique values.
        /// </summary>
        private void AddUniqValues(TableIdAndRecord<SimpleRootRecord> idAndRecord)
        {
            var tableId = idAndRecord.TableId;
            var record = idAndRecord.Record;
            var realTable = _db.GetRealTable(tableId);
            if (record.IsDeleted)
            {
                return;
            }
            realTable.UniqManager.AddValues(record);
        }

        private void DeleteUniqValues(TableIdAndRecord<SimpleRootRecord> idAndRecord)
        {
            var tableId = idAndRecord.TableId;
            var record = idAndRecord.Record;
            DeleteUniqValues(new TableIdAndRecordId(tableId, record.Id));
        }

        /// <summary>
        /// Removes the values of the currently stored version of the record, unless that version is
        /// marked deleted.
        /// </summary>
        private void DeleteUniqValues(TableIdAndRecordId pair)
        {
            var tableId = pair.TableId;
            var recordId = pair.RecordId;
            var realTable = _db.GetRealTable(tableId);
            var record = realTable.GetRecord(recordId);
            if (record.IsDeleted)
            {
                return;
            }
            realTable.UniqManager.DeleteValues(record);
        }

        /// <summary>
        /// A table already marked deleted is left alone, so deleting it twice is harmless.
        /// </summary>
        private void ApplyTableToDelete(TableId tableId, long age)
        {
            var realTable = _db.GetRealTable(tableId);
            if (realTable.IsDeleted)
            {
                return;
            }

            realTable.Delete(age);
        }

        /// <summary>
        /// Applies the properties and then stamps the table's info age.
        /// </summary>
        private void ApplyTableToChangeInfo(TableInfo info, long age)
        {
            var realTable = _db.GetRealTable(info.TableId);

            info.Apply(realTable);
            realTable.SetInfoAge(age);
        }

        /// <summary>
        /// Added lists are created under their assigned ID. Changes to a list already marked
        /// deleted are ignored.
        /// </summary>
        private void ApplyValueList(ValueListId valueListId, ValueListData data, long age, bool add)
        {
            if (add)
            {
                _db.AddValueList(data, age, valueListId);
                return;
            }

            var valueList = _db.GetRealValueList(valueListId);
            if (valueList.IsDeleted)
            {
                return;
            }

            valueList.SetData(data, age);
        }

        /// <summary>
        /// Like table deletion, a list already marked deleted is skipped.
        /// </summary>
        private void ApplyValueListToDelete(ValueListId valueListId, long age)
        {
            var valueList = _db.GetRealValueList(valueListId);
            if (valueList.IsDeleted)
            {
                return;
            }

            valueList.Delete(age);
        }

        /// <summary>
        /// Steps run in order: fix references, clear record links, convert records from the old
        /// schema to the new one, install the schema, rebuild unique values, clear the record
        /// index, then update link definitions and link the records again under the new schema.
        /// </summary>
        private void ApplySchema(SimpleSchema schema)
        {
            var tableId = schema.Table.Id;
            var realTable = _db.GetRealTable(tableId);

            schema.FixReference();

            realTable.ClearLinksForRecords();

            realTable.GetRootBand();
            realTable.ConvertRecords(realTable.Schema as SimpleSchema, schema, null);
            realTable.UpdateSchema(schema);
            realTable.RenewUniqValuesForRecords();
            realTable.GetRecordIndexManager().ClearIndex();

            realTable.LinkManager.UpdateLinkDefinitions();
            realTable.SetLinksForRecords();
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifySchema(ISchema schema)
        {
            var tableId = schema.Table.Id;
            _db.GetRealTable(tableId);
        }

        /// <summary>
        /// Records whose table is marked deleted are skipped; otherwise the record is stored as is,
        /// for updates and additions alike.
        /// </summary>
        private void ApplyRecord(TableIdAndRecord<SimpleRootRecord> idAndRecord, bool updateRequest)
        {
            var tableId = idAndRecord.TableId;
            var record = idAndRecord.Record;
            var realTable = _db.GetRealTable(tableId);
            if (realTable.IsDeleted)
            {
                return;
            }

            realTable.SetRecord(record);
        }

        /// <summary>
        /// Deletes by ID at the given age unless the table is already marked deleted.
        /// </summary>
        private void ApplyRecordToDelete(TableIdAndRecordId pair, long age)
        {
            var tableId = pair.TableId;
            var recordId = pair.RecordId;
            var realTable = _db.GetRealTable(tableId);
            if (realTable.IsDeleted)
            {
                return;
            }

            realTable.DeleteRecord(recordId, age);
        }

        /// <summary>
        /// Reorders the table's records and then stamps the table's age.
        /// </summary>
        private void ApplyRecordOrder(RecordOrdering.RecordOrderInfo info, long age)
        {
            var realTable = _db.GetRealTable(info.TableId);
            info.Apply(realTable);
            realTable.SetAge(age);
        }

        /// <summary>
        /// トランザクションを書き込みます。
        /// </summary>
        public void WriteContent(BinaryWriter writer)
        {
            // Sections are written in a fixed order: auto-number info, tables, value lists,
            // schemas, records, record order, then an end marker. Assigned and pending items are
            // written with separate kinds.
            var transactionSerializer = new TransactionSerializer(_db, writer);
            var autoNumberInfo = GetAutoNumberHolder()?.GetAutoNumberInfo(false);
            if (autoNumberInfo != null)
            {
                transactionSerializer.WriteAutoNumberInfo(autoNumberInfo);
            }

            foreach (var table in _assignedAddingTableList)
            {
                // Passes the cached holder field, which may be null, and not the result of
                // GetAutoNumberHolder.
                transactionSerializer.WriteTable(TransactionSerializer.Kind.AssignedAddingTable, table, _autoNumberHolder);
            }
            foreach (var table in _addingTableList)
            {
                transactionSerializer.WriteTable(TransactionSerializer.Kind.AddingTable, table, _autoNumberHolder);
            }
            transactionSerializer.WriteDeletingTable(_deletingTableIdList);
            foreach (var info in _changingTableInfoList)
            {
                transactionSerializer.WriteChangingTableInfo(info);
            }

            foreach (var pair in _assignedAddingValueListDataList)
            {
                transactionSerializer.WriteAssignedAddingValueList(pair.Id.Value, pair.Data);
            }
            foreach (var pair in _addingValueListDataList)
            {
                transactionSerializer.WriteAddingValueList(pair.Data);
            }
            transactionSerializer.WriteDeletingValueList(_deletingValueListIdList);
            foreach (var pair in _changingValueListDataDic)
            {
                transactionSerializer.WriteChangingValueList(pair.Key, pair.Value);
            }

            foreach (var schema in _updatingSchemaList)
            {
                transactionSerializer.WriteUpdatingSchema(schema);
            }

            foreach (var pair in _assignedAddingRecordList)
            {
                transactionSerializer.WriteRecord(TransactionSerializer.Kind.AssignedAddingRecord, pair.TableId, pair.Record);
            }
            foreach (var pair in _addingRecordList)
            {
                transactionSerializer.WriteRecord(TransactionSerializer.Kind.AddingRecord, pair.TableId, pair.Record);
            }
            foreach (var pair in _updatingRecordList)
            {
                transactionSerializer.WriteRecord(TransactionSerializer.Kind.UpdatingRecord, pair.TableId, pair.Record);
            }
            transactionSerializer.WriteDeletingRecordIdList(_deletingRecordIdList);

            foreach (var info in _updatingRecordOrderList)
            {
                transactionSerializer.WriteRecordOrder(info);
            }

            transactionSerializer.WriteEnd();
        }

        public void ReadContent(BinaryReader reader, SharedContext context)
        {
            // The reader-side serializer is given the database's HasEditorValue, so editor data is
            // read only for ages that have it.
            var serializer = new TransactionSerializer(_db, reader, null, null)
            {
                HasEditorValueFunc = _db.Common.HasEditorValue
            };
            // The serializer reads the stream into this transaction, using the shared context.
            serializer.ReadTransaction(this, context);
        }
    }
}
