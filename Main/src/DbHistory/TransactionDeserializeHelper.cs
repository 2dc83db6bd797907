/*
 * Sorts through the contents of a deserialized transaction file and keeps only the entry that
 * matches one target kind, table, record or value list. GetReadActions and GetDeserializedActions
 * hand the serializer callbacks; a mismatch calls Skip, which throws TransactionSkipException and
 * leaves the callback at once. A match registers a deferred action through AddCreateAction, which
 * keeps only the latest one. GetDetailItem runs that action on the creator and returns its result,
 * or null if nothing matched.
 */
using System;
using System.Windows;
using DataStructure;
using DataStructure.RecordOrdering;
using DataStructure.Serialization;
using static Main.DbHistory.DbHistoryModel;
using Main.DbCreation;

namespace Main.DbHistory
{
    /// <summary>
    /// トランザクションに書かれた内容のデシリアライズをサポートするクラスです。
    /// </summary>
    class TransactionDeserializeHelper
    {
        readonly IDatabase _db;
        readonly DetailDbTarget _target;
        readonly IDetailItemDbCreator _creator;

        /// <summary>
        /// 登録された作成処理
        /// </summary>
        Action _createAction;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public TransactionDeserializeHelper(IDatabase db, DetailDbTarget target, DbHistoryModelManager modelManager, IDetailItemDbCreator creator, DataStructure.Permissions.DbPermissionsHolder dbPermissionsHolder)
        {
            _db = db;
            _target = target;
            // When no creator is passed, a DetailItemDbCreator is built for this database.
            _creator = creator ?? new DetailItemDbCreator(modelManager, dbPermissionsHolder) { Db = db };
        }

        /// <summary>
        /// *.brirarelFileの中身をDeserializeしthis.targetに合致するトランザクションの内容を作成します。
        /// </summary>
        public TransactionSerializerReadActions GetReadActions()
        {
            // Adding-table content is checked with isStrict false, so it also matches when the
            // target kind is Eof.
            var result = new TransactionSerializerReadActions
            {
                ShouldSkipTransactionProcess = false,
                ActionAssignedAddingTable = (kind, content) => CheckTable(kind, content.TableSchema.Id, false),
                ActionAddingTable_Record = (kind, content) => CheckRecord(kind, content.T, content.I),
                ActionDeletingTable = ProcessDeletingTable,
                ActionChangingTableInfo = ProcessTableInfo,
                ActionAssignedAddingValueList = (kind, content) => CheckValueList(kind, content.Id),
                ActionDeletingValueList = ProcessDeletingValueList,
                ActionChangingValueList = (kind, content) => CheckValueList(kind, content.Id),
                ActionUpdatingSchema = (kind, content) => CheckTable(kind, content.Id),
                ActionAssignedAddingRecord = (kind, content) => CheckRecord(kind, content.T, content.I),
                ActionUpdatingRecord = (kind, content) => CheckRecord(kind, content.T, content.I),
                ActionDeletingRecords = ProcessDeletingRecord,
                ActionAutoNumberInfo = ProcessAutoNumberInfo,
                ActionUpdatingRecordOrder = ProcessUpdatingRecordOrder,
            };
            return result;
        }

        void ProcessUpdatingRecordOrder(TransactionSerializer.Kind kind, RecordOrderContent content)
        {
            CheckKind(kind);
            AddCreateAction(() =>
            {
                // The table is looked up only when the action runs in GetDetailItem.
                var table = GetTargetTable(_db);
                _creator.AddItemRecordOrder(table, content);
            });
            // Every Process method ends by throwing Skip, even after a match, so none of them
            // returns normally; the registered action carries the result.
            Skip();
        }

        void ProcessAutoNumberInfo(TransactionSerializer.Kind kind, DataStructure.AutoNumber.AutoNumberProvidedContent content)
        {
            CheckKind(kind);
            AddCreateAction(() =>
            {
                var table = GetTargetTable(_db);
                _creator.AddItemAutoNumberInfo(table, content);
            });
            Skip();
        }

        void ProcessTableInfo(TransactionSerializer.Kind kind, TableInfoContent content)
        {
            CheckTable(kind, content.Table);
            AddCreateAction(() => _creator.AddItemTableInfo(content.Name));
            Skip();
        }

        void ProcessDeletingTable(TransactionSerializer.Kind kind, TableIdsContent content)
        {
            CheckKind(kind);
            // A missing table id throws here, so the index below is never negative.
            var idx = Array.IndexOf(content.Ids, _target.TableValue);
            if(idx < 0)
            {
                Skip();
            }
            // Records and RecordNames are indexed in step with Ids; the action is added only when
            // both entries are present.
            var recordValues = content.Records?[idx];
            var recordNames = content.RecordNames?[idx];
            if(recordValues != null && recordNames != null)
            {
                AddCreateAction(() => _creator.AddItemDeletingTable(_target.TableValue, recordValues, recordNames));
            }
            Skip();
        }

        void ProcessDeletingRecord(TransactionSerializer.Kind kind, RecordIdsContent content)
        {
            CheckKind(kind);
            for(var i = 0; i < content.Records.Length; i++)
            {
                // Tables, Records and Names are parallel arrays; the first entry matching both
                // target table and record is used and the loop stops.
                if(content.Tables[i] != _target.TableValue || content.Records[i] != _target.RecordValue) continue;
                // The name falls back to "(不明)" when Names is null or the entry is null.
                var recordName = content.Names?[i] ?? "(不明)";
                AddCreateAction(() => _creator.AddItemDeletingRecord(_target.TableValue, _target.RecordValue, recordName));
                break;
            }
            Skip();
        }

        void ProcessDeletingValueList(TransactionSerializer.Kind kind, ValueListIdsContent content)
        {
            CheckKind(kind);
            if(Array.IndexOf(content.Ids, _target.ValueListValue) < 0)
            {
                Skip();
            }
            AddCreateAction(() => _creator.AddItemDeletingValueList(_target.ValueListValue));
            Skip();
        }

        void CheckValueList(TransactionSerializer.Kind kind, int valueListValue)
        {
            CheckKind(kind);
            if(valueListValue != _target.ValueListValue)
            {
                Skip();
            }
        }

        void CheckTable(TransactionSerializer.Kind kind, int tableValue, bool isStrict = true)
        {
            if(isStrict)
            {
                CheckKind(kind);
            }
            else if(kind != _target.Kind && _target.Kind != TransactionSerializer.Kind.Eof)
            {
                Skip();
            }
            if(tableValue != _target.TableValue)
            {
                Skip();
            }
        }

        void CheckRecord(TransactionSerializer.Kind kind, int tableValue, int recordValue)
        {
            CheckKind(kind);
            if(tableValue != _target.TableValue || recordValue != _target.RecordValue)
            {
                Skip();
            }
        }

        void CheckKind(TransactionSerializer.Kind kind)
        {
            if(kind != _target.Kind)
            {
                Skip();
            }
        }

        static void Skip()
        {
            throw new TransactionSkipException();
        }

        /// <summary>
        /// *.brirarelFileの中身をDeserialize完了しtargetに合致するトランザクションの内容を作成します。
        /// </summary>
        /// <returns></returns>
        public TransactionDeserializedActions GetDeserializedActions()
        {
            return new TransactionDeserializedActions
            {
                ActionTable = TableDeserialized,
                ActionSchema = (kind, schema) => AddCreateAction(() => _creator.AddItem(schema)),
                ActionRecord = (kind, table, record) => AddCreateAction(() => _creator.AddItem(record)),
                ActionValueList = (kind, id, listData) => AddCreateAction(() => _creator.AddItem(listData)),
            };
        }

        void TableDeserialized(TransactionSerializer.Kind kind, ITable table)
        {
            // Here a kind mismatch simply returns instead of throwing.
            if(kind != _target.Kind) return;
            AddCreateAction(() => _creator.AddItem(table.Schema));
        }

        /// <summary>
        /// targetのTableValueが含まれる<see cref="ITable"/>を取得
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        ITable GetTargetTable(IDatabase db)
        {
            // Turns the numeric TableValue into a TableId for this database before fetching the
            // table.
            var tableIdCreator = new DataStructure.Util.IdCreator(db);
            var tableId = tableIdCreator.GetTableId(_target.TableValue);
            return db.GetTable(tableId);
        }

        /// <summary>
        /// 作成処理を登録します。
        /// </summary>
        /// <param name="action"></param>
        void AddCreateAction(Action action)
        {
            // Overwrites any earlier action, so only the last match is run.
            _createAction = action;
        }

        /// <summary>
        /// 作成されたタブを取得します。
        /// </summary>
        /// <returns></returns>
        public DbHistoryViewModel.DetailItem GetDetailItem()
        {
            if(_createAction == null)
                return null;

            _createAction();
            return _creator.GetResultItem();
        }
    }
}
