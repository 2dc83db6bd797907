/*
 * While a grid is in editing mode, this watches for records added to the table by someone other
 * than this grid and publishes a message that carries an action to end editing mode.
 * BeginEditingMode stores the table's next record id as a watermark. NewRecordCommitted remembers
 * the ids this grid added, and UpdatedInEditingMode asks the table for the record ids from that
 * watermark, then sets Info if any id is not in that set and clears it otherwise. InfoChanged
 * fires only when the Info reference changes, and EndEditingMode forgets both the ids and the
 * watermark and clears Info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using Infragistics.Windows.Controls;

namespace UiSupporting.DataGrid
{
    public class DataGridUsageInfoManager
    {
        public ITable Table { get; }

        public UsageInfo Info { get; private set; }

        public event EventHandler InfoChanged;

        private readonly HashSet<RecordId> _addedRecordIdSet = new HashSet<RecordId>();
        /// <summary>
        /// Empty outside editing mode; IsEditingMode is derived from it.
        /// </summary>
        private RecordId _nextRecordId = RecordId.Empty;

        public DataGridUsageInfoManager(ITable table)
        {
            Table = table;
        }

        /// <summary>
        /// 編集モード開始時に呼ばれる
        /// </summary>
        internal void BeginEditingMode()
        {
            _nextRecordId = Table.GetNextRecordId();
        }

        /// <summary>
        /// 編集モード終了時に呼ばれる
        /// </summary>
        internal void EndEditingMode()
        {
            _addedRecordIdSet.Clear();
            _nextRecordId = RecordId.Empty;
            SetInfo(null);
        }

        /// <summary>
        /// If GetNextRecordId returned an empty id, editing mode would read as off.
        /// </summary>
        private bool IsEditingMode => !_nextRecordId.IsEmpty;

        private IDatabase Db => Table.Db;

        /// <summary>
        /// 追加レコードコミット時に呼ばれる
        /// </summary>
        internal void NewRecordCommitted(RecordId recordId)
        {
            if (!IsEditingMode)
            {
                // 編集モードになっていなければ、追加していても追加扱いにしない
                return;
            }

            // 編集モードにしたタイミングに関わらず、追加された記録としておく
            _addedRecordIdSet.Add(recordId);

            // A showing message is checked again after this grid's own add, and it is cleared once
            // every new id belongs to this grid.
            if (Info != null)
            {
                using (Db.BeginAccessLock())
                {
                    if (!HasOtherUserAdded())
                    {
                        SetInfo(null);
                    }
                }
            }
        }

        private bool HasOtherUserAdded()
        {
            // If the table returns ids 100 and 101 and only 100 is in the added set, 101 counts as
            // another's record and this returns true.
            return Table.GetRecordIds(_nextRecordId).Any(recordId => !_addedRecordIdSet.Contains(recordId));
        }

        /// <summary>
        /// 編集モード中のrecord.EndUpdate時に呼ばれる
        /// </summary>
        internal void UpdatedInEditingMode(Action endEditingModeAction)
        {
            var otherUserAdded = false;
            if (IsEditingMode)
            {
                otherUserAdded = HasOtherUserAdded();
            }

            if (otherUserAdded)
            {
                // The wording names other users only when the database is shared.
                var who = Db.IsShare() ? "他ウィンドウか他ユーザー" : "他ウィンドウ";
                var info = new UsageInfo
                {
                    Message = Table.Name + "テーブルは、" + who + "によりレコードが追加されました。(クリックで編集モード終了)",
                    Action = endEditingModeAction
                };
                SetInfo(info);
            }
            else
            {
                SetInfo(null);
            }
        }

        private void SetInfo(UsageInfo info)
        {
            // This compares references, so a new UsageInfo with the same text still counts as a
            // change, while null replacing null does not.
            var changed = info != Info;
            Info = info;
            if (changed)
            {
                InfoChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public class UsageInfo
        {
            public string Message { get; set; }
            public Action Action { get; set; }
        }
    }
}
