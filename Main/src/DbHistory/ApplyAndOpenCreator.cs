/*
 * Turns one record taken from the change history into a deferred action that opens that record's
 * card showing its historical content. CanApply screens targets, and only record add or update
 * kinds that are not settings qualify. AddItem(IRootRecord) does its work right away: under the
 * database access lock it maps the history's table id to the local table and converts the record.
 * It then stores either an open-card action or an error-message action in _resultAction, which
 * RunResult runs later. Every other item kind throws NotSupportedException.
 */
using DataStructure;
using DataStructure.History;
using DataStructure.RecordOrdering;
using DataStructure.Serialization;
using System;
using System.Windows;
using UiSupporting;
using UiSupporting.Managers;

namespace Main.DbHistory
{
    /// <summary>
    /// 履歴詳細の適用して開く作成
    /// </summary>
    internal class ApplyAndOpenCreator : IDetailItemDbCreator
    {
        /// <summary>
        /// Caption for the message box shown when the target table has been deleted and the record
        /// cannot be converted.
        /// </summary>
        private const string ApplyCaption = "適用";
        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// Assigned only by AddItem(IRootRecord); while it is still null, RunResult does nothing.
        /// </summary>
        private Action _resultAction;

        private IDatabase Db => _uiGlobal.Db;

        public ApplyAndOpenCreator(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        /// <summary>
        /// 適用可能なデータタイプか
        /// </summary>
        public static bool CanApply(DbHistoryModel.ITargetType targetType)
        {
            // A setting history is never applicable, whatever its kind, and a null target is
            // rejected the same way.
            if (targetType == null || targetType.IsSetting)
            {
                return false;
            }

            switch (targetType.Kind)
            {
                case TransactionSerializer.Kind.ChangingTableInfo:
                case TransactionSerializer.Kind.AssignedAddingTable:
                case TransactionSerializer.Kind.AutoNumberInfo:
                case TransactionSerializer.Kind.DeletingTable:
                case TransactionSerializer.Kind.UpdatingSchema:
                case TransactionSerializer.Kind.AssignedAddingValueList:
                case TransactionSerializer.Kind.AddingValueList:
                case TransactionSerializer.Kind.DeletingRecords:
                case TransactionSerializer.Kind.ChangingValueList:
                case TransactionSerializer.Kind.AddingTable:
                case TransactionSerializer.Kind.DeletingValueList:
                case TransactionSerializer.Kind.Eof:
                case TransactionSerializer.Kind.UpdatingRecordOrder:
                    return false;

                // Only record-level additions and updates qualify; every other listed kind, and
                // any kind not listed, ends up returning false.
                case TransactionSerializer.Kind.AssignedAddingRecord:
                case TransactionSerializer.Kind.AddingTable_Record:
                case TransactionSerializer.Kind.AddingRecord:
                case TransactionSerializer.Kind.UpdatingRecord:
                    return true;

                default:
                    return false;
            }
        }

        public void RunResult()
        {
            _resultAction?.Invoke();
        }

        /// <summary>
        /// None of the non-record items can be opened as a card, so each of these members throws;
        /// AddItem(IRootRecord) is the only member that yields a result.
        /// </summary>
        public void AddItemRecordOrder(ITable table, RecordOrderContent content) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemRecordOrder)}");

        public void AddItemAutoNumberInfo(ITable table, DataStructure.AutoNumber.AutoNumberProvidedContent autoNumber) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemAutoNumberInfo)}");

        public void AddItemTableInfo(string tableName) =>
        throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemTableInfo)}");

        public void AddItemDeletingTable(int tableValue, int[] recordValues, string[] recordNames) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemDeletingTable)}");

        public void AddItemDeletingRecord(int tableValue, int recordValue, string recordName) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemDeletingRecord)}");

        public void AddItemDeletingValueList(int valueListValue) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItemDeletingValueList)}");

        public void AddItem(ISchema schema) =>
            throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItem)}({nameof(ISchema)})");

        public void AddItem(IRootRecord rootRecordInHistory)
        {
            try
            {
                // The conversion happens now, but opening the card waits for RunResult; a deleted
                // target table arrives here as InvalidProgramException and becomes a message
                // action instead.
                var contentRecord = GetContentRecord(rootRecordInHistory);
                _resultAction = () => OpenAndSet(rootRecordInHistory.Id, contentRecord);
            }
            catch (InvalidProgramException e)
            {
                _resultAction = () => _uiGlobal.ShowMessage(e.Message, ApplyCaption);
            }
        }

        private void OpenAndSet(RecordId recordId, IRootRecord rootRecord)
        {
            var cm = _uiGlobal.CardManager;
            // The card opens on the locally mapped table with the record id from the history, and
            // the converted record is passed as its content.
            cm.Open(rootRecord.GetTable(), recordId, contentRecord: rootRecord);
        }

        private IRootRecord GetContentRecord(IRootRecord rootRecordInHistory)
        {
            using (Db.BeginAccessLock())
            {
                // 履歴は共有用割当を使っている
                var tableId = new DataStructure.Util.IdCreator(Db)
                    .GetTableId(rootRecordInHistory.GetTable().Id.Value);
                // The history's table value is first translated by IdCreator into this database's
                // TableId; if that table is marked deleted, the method throws instead of
                // converting.
                var table = Db.GetTable(tableId);
                if (table.IsDeleted)
                {
                    throw new InvalidProgramException("対象のテーブルは既に削除されています。");
                }

                return table.ConvertRecord(rootRecordInHistory);
            }
        }

        public void AddItem(ValueListData listData) => throw new NotSupportedException($"{nameof(ApplyAndOpenCreator)}.{nameof(AddItem)}({nameof(ValueListData)})");

        /// <summary>
        /// This creator builds no detail item, and its only output is the action that RunResult
        /// invokes.
        /// </summary>
        public DbHistoryViewModel.DetailItem GetResultItem() => null;
    }
}
