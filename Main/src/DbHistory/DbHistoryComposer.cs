/*
 * Folds a sequence of history entries into one synthetic entry in which repeated changes to the
 * same table, record, value list or setting collapse into a single item. Compose is called once
 * per entry, in order. Each detail item updates slots indexed by id (_tableList, _valueListList)
 * or keyed by name (_settingDic), and a deletion clears the slot. Schema-bearing table contents
 * that get superseded are pushed into the caller's omitted-schema list. GetResult then walks the
 * accumulated state and emits items in a fixed order: tables, value lists, settings, then records
 * grouped by table and kind, with a parallel array of ages.
 */
using DataStructure;
using DataStructure.History;
using DataStructure.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.Collections;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbHistory
{
    /// <summary>
    /// 複数の更新履歴を結合するためのユーティリティ
    /// </summary>
    internal class DbHistoryComposer
    {
        /// <summary>レコードダミー最終編集年月日(ダミーであることを示す)</summary>
        private const int RecordDummyAge = 0;
        
        /// <summary>
        /// _dbAge and _settingAge keep the largest value seen across all composed entries, while
        /// _utcTicks keeps the value from the last entry.
        /// </summary>
        private long _dbAge;
        private long _settingAge;
        private long _utcTicks;

        /// <summary>
        /// Indexed by table id, where a null slot means nothing is known or the table was deleted;
        /// GetDetail starts its loops at 1, so slot 0 is never emitted.
        /// </summary>
        private readonly FlexibleList<TableInfo> _tableList = new FlexibleList<TableInfo>();
        private readonly FlexibleList<ValueListInfo> _valueListList = new FlexibleList<ValueListInfo>();
        /// <summary>
        /// Keyed by setting name, so a later change to the same setting replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, SettingInfo> _settingDic = new Dictionary<string, SettingInfo>();

        /// <summary>
        /// 履歴情報の結合
        /// </summary>
        public void Compose(DbHistoryContent historyContent, IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            // Example: composing an entry with DbAge 5 and SettingAge 3, then one with DbAge 4 and
            // SettingAge 7, leaves _dbAge 5, _settingAge 7 and _utcTicks from the second entry.
            if (_dbAge < historyContent.DbAge) { _dbAge = historyContent.DbAge; }
            if (_settingAge < historyContent.SettingAge) { _settingAge = historyContent.SettingAge; }
            _utcTicks = historyContent.UtcTicks;

            var items = historyContent.Detail.Items;
            if (items != null)
            {
                // When ItemAges is present it runs parallel to Items and gives each item its own
                // age; when it is absent, every item takes the entry's DbAge.
                var itemAges = historyContent.Detail.ItemAges;
                for (var i = 0; i < items.Length; i++)
                {
                    var item = items[i];
                    var itemAge = itemAges != null ? itemAges[i] : historyContent.DbAge;
                    ComposeDetailItem(item, itemAge, omittedSchemaList);
                }
            }
        }

        private void ComposeDetailItem(DbHistoryDetailItemContent item, long dbAge,
            IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            // Null items are skipped without affecting any state.
            if (item == null) { return; }

            // One item can carry a table part, a value-list part and a setting part; each part
            // present is composed with the same kind and deletion flag.
            var isDeleted = IsDeleted(item.Kind);

            if (item.T != null)
            {
                ComposeTable(dbAge, item.Kind, isDeleted , item.T, omittedSchemaList);
            }

            if (item.V != null)
            {
                ComposeValueList(dbAge, item.Kind, isDeleted, item.V);
            }

            if (item.S != null)
            {
                ComposeSetting(dbAge, item.S);
            }
        }

        /// <summary>
        /// Only the three deleting kinds count as deletions, and any kind not listed throws
        /// ArgumentOutOfRangeException, so a new Kind value has to be added to this switch.
        /// </summary>
        private static bool IsDeleted(TransactionSerializer.Kind kind)
        {
            switch (kind)
            {
                case TransactionSerializer.Kind.DeletingRecords:
                case TransactionSerializer.Kind.DeletingTable:
                case TransactionSerializer.Kind.DeletingValueList:
                    return true;

                case TransactionSerializer.Kind.AssignedAddingTable:
                case TransactionSerializer.Kind.AddingTable:
                case TransactionSerializer.Kind.AutoNumberInfo:
                case TransactionSerializer.Kind.ChangingTableInfo:
                case TransactionSerializer.Kind.AssignedAddingRecord:
                case TransactionSerializer.Kind.AssignedAddingValueList:
                case TransactionSerializer.Kind.AddingValueList:
                case TransactionSerializer.Kind.UpdatingSchema:
                case TransactionSerializer.Kind.ChangingValueList:
                case TransactionSerializer.Kind.UpdatingRecordOrder:
                case TransactionSerializer.Kind.Eof:
                case TransactionSerializer.Kind.AddingTable_Record:
                case TransactionSerializer.Kind.AddingRecord:
                case TransactionSerializer.Kind.UpdatingRecord:
                    return false;
            }

            throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }

        private void ComposeTable(long dbAge, TransactionSerializer.Kind kind, bool isDeleted,
            DbHistoryDetailItemContent.TableContent tableContent, IList<DbHistoryDetailItemContent.TableContent> omittedSchemaList)
        {
            var id = tableContent.Id;
            // A null slot means this table has not been seen yet, so a fresh TableInfo is created
            // and stored under its id.
            var tableInfo = _tableList[id];

            // GetOrCreate相当
            if (tableInfo == null)
            {
                _tableList[id] = tableInfo = new TableInfo();
            }

            // The name is taken from any item that carries one, even when the kind is not allowed
            // to update the description below.
            if (tableContent.Name != null)
            {
                tableInfo.Name = tableContent.Name;
            }

            // Whether this item may replace the description depends on the kind already stored.
            // Example: AddingTable followed by UpdatingSchema keeps the AddingTable description,
            // because UpdatingSchema only wins over no description, UpdatingSchema or Eof.
            if (CanUpdateTableInfo(tableInfo.Desc?.Kind, kind))
            {
                if (isDeleted)
                {
                    // A table deletion drops the whole slot, records included, and sets tableInfo
                    // to null so that records in this same item are not composed.
                    _tableList[id] = null;
                    tableInfo = null;
                }
                else
                {
                    // GetOrCreate相当
                    var desc = tableInfo.Desc;
                    if (desc == null)
                    {
                        tableInfo.Desc = desc = new TableDesc();
                    }

                    desc.DbAge = dbAge;
                    desc.Kind = kind;

                    // Add and Sc exclude each other in the description: whichever arrives clears
                    // the other, and each passes the previously remembered schema content to
                    // UpdateLastTableSchema.
                    if (tableContent.Add != null)
                    {
                        desc.AddTable = tableContent.Add;
                        desc.Schema = null;

                        UpdateLastTableSchema(desc, tableContent, omittedSchemaList);
                    }

                    if (tableContent.Sc != null)
                    {
                        desc.Schema = tableContent.Sc;
                        desc.AddTable = null;

                        UpdateLastTableSchema(desc, tableContent, omittedSchemaList);
                    }

                    // Auto-number data comes from the last item that carried it, and a null A
                    // keeps the earlier value.
                    if (tableContent.A != null)
                    {
                        desc.AutoNumber = tableContent.A;
                    }
                }
            }

            // Record ids are composed even when the description was not updated, as long as this
            // item did not delete the table.
            if (tableInfo != null && tableContent.Records != null)
            {
                // GetOrCreate相当
                var recordsInfo = tableInfo.RecordList;
                if (recordsInfo == null)
                {
                    recordsInfo = new FlexibleList<RecordInfo>();
                    tableInfo.RecordList = recordsInfo;
                }

                ComposeRecords(dbAge, kind, isDeleted, tableContent.Records, tableContent.RAges, recordsInfo);
            }
        }

        private void UpdateLastTableSchema(TableDesc tableDesc, DbHistoryDetailItemContent.TableContent tableContent,
            IList<DbHistoryDetailItemContent.TableContent> omittedTableContentList)
        {
            // The schema content being replaced is no longer part of the composed result, so it
            // goes to the caller's omitted list; the new content is remembered only if it actually
            // holds a schema.
            if (tableDesc.LastTableSchema != null)
            {
                omittedTableContentList.Add(tableDesc.LastTableSchema);
            }

            tableDesc.LastTableSchema = tableContent.HasSchema() ? tableContent : null;
        }

        /// <summary>
        /// Table add, assignment, auto-number and delete kinds always apply. UpdatingSchema applies
        /// only over no description, UpdatingSchema or Eof, and Eof only over none or Eof. Record,
        /// value-list and table-info-change kinds never touch the description, and unlisted kinds
        /// throw.
        /// </summary>
        private bool CanUpdateTableInfo(TransactionSerializer.Kind? oldKind, TransactionSerializer.Kind kind)
        {
            switch (kind)
            {
                case TransactionSerializer.Kind.AssignedAddingTable:
                case TransactionSerializer.Kind.AddingTable:
                case TransactionSerializer.Kind.AutoNumberInfo:
                case TransactionSerializer.Kind.DeletingTable:
                    return true;

                case TransactionSerializer.Kind.UpdatingSchema:
                    if (oldKind == null
                        || oldKind == TransactionSerializer.Kind.UpdatingSchema
                        || oldKind == TransactionSerializer.Kind.Eof)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case TransactionSerializer.Kind.Eof:
                    if (oldKind == null
                        || oldKind == TransactionSerializer.Kind.Eof)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case TransactionSerializer.Kind.ChangingTableInfo:
                case TransactionSerializer.Kind.AssignedAddingValueList:
                case TransactionSerializer.Kind.AddingValueList:
                case TransactionSerializer.Kind.ChangingValueList:
                case TransactionSerializer.Kind.AssignedAddingRecord:
                case TransactionSerializer.Kind.AddingTable_Record:
                case TransactionSerializer.Kind.AddingRecord:
                case TransactionSerializer.Kind.UpdatingRecord:
                case TransactionSerializer.Kind.DeletingRecords:
                case TransactionSerializer.Kind.DeletingValueList:
                case TransactionSerializer.Kind.UpdatingRecordOrder:
                    return false;
            }

            throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }

        private static void ComposeRecords(long dbAge, TransactionSerializer.Kind kind, bool isDeleted,
            int[] recordContents, long[] recordAges, FlexibleList<RecordInfo> recordsInfo)
        {
            // RAges runs parallel to Records. Example: Records [3, 7] with RAges [10, 12] stores
            // record 3 at age 10 and record 7 at age 12, and with RAges null both take dbAge. Each
            // add or update replaces the whole RecordInfo, so the last kind seen wins.
            for (var i = 0; i < recordContents.Length; i++)
            {
                var id = recordContents[i];

                if (isDeleted)
                {
                    recordsInfo[id] = null;
                }
                else
                {
                    var recordAge = recordAges != null ? recordAges[i] : dbAge;
                    recordsInfo[id] = new RecordInfo() { DbAge = recordAge, Kind = kind };
                }
            }
        }
        
        private void ComposeValueList(long dbAge, TransactionSerializer.Kind kind, bool isDeleted,
            DbHistoryDetailItemContent.ValueListContent valueListContent)
        {
            var id = valueListContent.Id;

            // A deleted value list is removed outright, discarding any name or data type gathered
            // earlier.
            if (isDeleted)
            {
                _valueListList[id] = null;
                return;
            }

            // GetOrCreate相当
            var valueListInfo = _valueListList[id];
            if (valueListInfo == null)
            {
                _valueListList[id] = valueListInfo = new ValueListInfo();
            }

            if (valueListContent.Name != null)
            {
                valueListInfo.Name = valueListContent.Name;
            }

            valueListInfo.DbAge = dbAge;
            valueListInfo.Kind = kind;

            // DataType is nullable and keeps its earlier value when this item omits it, while
            // DbAge and Kind are always overwritten.
            if (valueListContent.DataType != null)
            {
                valueListInfo.DataType = valueListContent.DataType;
            }
        }

        private void ComposeSetting(long dbAge, DbHistoryDetailItemContent.DbSettingContent settingContent)
        {
            // A null or empty name cannot key the dictionary, so such setting parts are ignored.
            if (string.IsNullOrEmpty(settingContent.Name))
            {
                return;
            }

            // A later item for the same name replaces the stored age and sub content entirely.
            _settingDic[settingContent.Name] = new SettingInfo() { DbAge = dbAge, SettingSub = settingContent.Sub };
        }

        private class TableInfo
        {
            public string Name { get; set; }
            public TableDesc Desc { get; set; }
            public FlexibleList<RecordInfo> RecordList { get; set; }
        }

        /// <summary>
        /// LastTableSchema is tracked apart from Schema and AddTable, so the schema-bearing item
        /// being superseded can be reported as omitted.
        /// </summary>
        private class TableDesc
        {
            public long DbAge { get; set; }
            public TransactionSerializer.Kind Kind { get; set; }
            public TableHeaderContent AddTable { get; set; }
            public TableIdSchemaContent Schema { get; set; }
            public DataStructure.AutoNumber.AutoNumberProvidedContent.AutoNumberDataAndField[] AutoNumber { get; set; }

            /// <summary>テーブルスキーマが書かれている最新の履歴</summary>
            public DbHistoryDetailItemContent.TableContent LastTableSchema { get; set; }
        }

        private class RecordInfo
        {
            public long DbAge { get; set; }
            public TransactionSerializer.Kind Kind { get; set; }
        }

        private class RecordData
        {
            public int Id { get; set; }
            public long DbAge { get; set; }
        }

        private class ValueListInfo
        {
            public long DbAge { get; set; }
            public TransactionSerializer.Kind Kind { get; set; }
            public string Name { get; set; }
            public DataType? DataType { get; set; }
        }

        private class SettingInfo
        {
            public long DbAge { get; set; }
            public DbSettingSubContent SettingSub { get; set; }
        }

        /// <summary>
        /// Meant to be called after all Compose calls. The combined entry belongs to no single user
        /// or terminal, so User is the empty id and Terminal is null.
        /// </summary>
        public DbHistoryContent GetResult()
        {
            return new DbHistoryContent()
            {
                DbAge = _dbAge,
                SettingAge = _settingAge,
                UtcTicks = _utcTicks,
                User = SpaceUserId.Empty.Value,
                Terminal = (TerminalNameInfo)null,
                Detail = GetDetail()
            };
        }

        /// <summary>
        /// contentList and ageList grow in step, so index i in Items matches index i in ItemAges.
        /// </summary>
        private DbHistoryDetailContent GetDetail()
        {
            var contentList = new List<DbHistoryDetailItemContent>();
            var ageList = new List<long>();

            // テーブル・スキーマ情報
            for (int tId = 1, len = _tableList.Count; tId < len; tId++)
            {
                var tableInfo = _tableList[tId];
                if (tableInfo == null)
                {
                    continue;
                }

                var tableDesc = tableInfo.Desc;
                // A table that has records but no description gets no table item here, and its
                // records still appear in the record pass below.
                if (tableDesc == null)
                {
                    continue;
                }

                AddTable(contentList, ageList, tId, tableInfo.Name, tableDesc);
            }

            // 値リスト情報
            for (int vId = 1, len = _valueListList.Count; vId < len; vId++)
            {
                var valueListInifo = _valueListList[vId];
                if (valueListInifo == null)
                {
                    continue;
                }

                AddValueList(contentList, ageList, vId, valueListInifo);
            }

            // 設定情報
            foreach (var kv in _settingDic)
            {
                var settingName = kv.Key;
                var settingInfo = kv.Value;

                AddSetting(contentList, ageList, settingName, settingInfo);
            }

            // テーブル毎にまとめたレコード情報
            for (int tId = 1, len = _tableList.Count; tId < len; tId++)
            {
                var recordsInfo = _tableList[tId]?.RecordList;
                if (recordsInfo == null)
                {
                    continue;
                }

                // Records of one table are grouped by their last kind. Example: records 2 and 5
                // updated and record 9 added become one UpdatingRecord item and one AddingRecord
                // item.
                var dic = new Dictionary<TransactionSerializer.Kind, List<RecordData>>();

                // Record ids start at 1, and null slots are either ids that were never touched or
                // records that were deleted.
                for (int rId = 1; rId < recordsInfo.Count; rId++)
                {
                    var recordInfo = recordsInfo[rId];
                    if (recordInfo == null)
                    {
                        continue;
                    }

                    if (!dic.TryGetValue(recordInfo.Kind, out var recordDataList))
                    {
                        dic[recordInfo.Kind] = recordDataList = new List<RecordData>();
                    }

                    recordDataList.Add(new RecordData() { Id = rId, DbAge = recordInfo.DbAge });
                }

                foreach (var kv in dic)
                {
                    var kind = kv.Key;
                    var recordDataList = kv.Value;

                    AddRecords(contentList, ageList, kind, tId, recordDataList);
                }
            }

            return new DbHistoryDetailContent()
            {
                Items = contentList.ToArray(),
                ItemAges = ageList.ToArray()
            };
        }

        private static void AddTable(List<DbHistoryDetailItemContent> contentList, List<long> ageList, int id, string tableName,
            TableDesc tableDesc)
        {
            var content = new DbHistoryDetailItemContent()
            {
                Kind = tableDesc.Kind,
                T = new DbHistoryDetailItemContent.TableContent
                {
                    Id = id,
                    Name = tableName,
                    Add = tableDesc.AddTable,
                    Sc = tableDesc.Schema,
                    A = tableDesc.AutoNumber,
                }
            };

            contentList.Add(content);
            ageList.Add(tableDesc.DbAge);
        }

        private static void AddRecords(List<DbHistoryDetailItemContent> contentList, List<long> ageList, TransactionSerializer.Kind kind,
            int tId, List<RecordData> recordDataList)
        {
            var content = new DbHistoryDetailItemContent()
            {
                Kind = kind,
                T = new DbHistoryDetailItemContent.TableContent()
                {
                    Id = tId,
                    Records = recordDataList.Select(r => r.Id).ToArray(),
                    RAges = recordDataList.Select(r => r.DbAge).ToArray(),
                }
            };

            contentList.Add(content);
            // Record items get RecordDummyAge as their item age, while the real per-record ages
            // travel in RAges; if this result is composed again, ComposeRecords reads RAges, so
            // the dummy is never applied to records.
            ageList.Add(RecordDummyAge);
        }

        private static void AddValueList(List<DbHistoryDetailItemContent> contentList, List<long> ageList, int id,
            ValueListInfo valueListInfo)
        {
            var content = new DbHistoryDetailItemContent()
            {
                Kind = valueListInfo.Kind,
                V = new DbHistoryDetailItemContent.ValueListContent()
                {
                    Id = id,
                    Name = valueListInfo.Name,
                    DataType = valueListInfo.DataType,
                }
            };

            contentList.Add(content);
            ageList.Add(valueListInfo.DbAge);
        }

        private static void AddSetting(List<DbHistoryDetailItemContent> contentList, List<long> ageList,
            string name, SettingInfo settingInfo)
        {
            // The setting name is written together with the Sub content held in SettingInfo.
            var content = new DbHistoryDetailItemContent()
            {
                S = new DbHistoryDetailItemContent.DbSettingContent()
                {
                    Name = name,
                    Sub = settingInfo.SettingSub,
                }
            };

            // The setting's age is the one from the last item that changed this name.
            contentList.Add(content);
            ageList.Add(settingInfo.DbAge);
        }
    }
}
