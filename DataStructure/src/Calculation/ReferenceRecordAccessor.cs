/*
 * Collects the records that one table field references and turns them into items that each hold a
 * root record id and a display string. ReferenceRecordAccessor runs a supplied action that fills a
 * ReferenceRecordInfo through AddItem, then calls Complete. Complete groups the collected entries
 * by root record and freezes the result. After that, AddItem throws, and GetItems returns the
 * items; before Complete it returns null, which the other getters would dereference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Calculation
{
    public class ReferenceRecordAccessor
    {
        private readonly Action<IRecord, ReferenceRecordInfo> _getReferenceRecordInfoAction;

        public TableId TableId { get; }
        public FieldId FieldId { get; }

        public ReferenceRecordAccessor(
            TableId tableId,
            FieldId fieldId, 
            Action<IRecord, ReferenceRecordInfo> getReferenceRecordInfoAction)
        {
            TableId = tableId;
            FieldId = fieldId;
            _getReferenceRecordInfoAction = getReferenceRecordInfoAction;
        }

        public void GetLinkRecordInfo(IRecord record, ReferenceRecordInfo info)
        {
            _getReferenceRecordInfoAction(record, info);
            info.Complete();
        }

        public bool IsEditableField(IDatabase db)
        {
            IField field = db.GetTable(TableId).GetField(FieldId);
            // A field is editable only if it exists and is not calculated.
            return field != null && !field.IsCalculated();
        }
    }

    public class ReferenceRecordInfo
    {
        private const int MaxDisplayStringLength = 50;

        private readonly List<IRecord> _recordList = new List<IRecord>();
        private readonly List<IField> _fieldList = new List<IField>();
        private ReferenceRecordInfoItem[] _items;

        public void AddItem(IRecord record, IField field = null)
        {
            // The item array is only set by Complete, so a non-null array means collection has
            // ended.
            if (_items != null)
            {
                throw new InvalidOperationException("不正な AddItem()。既に Complete() 実行済み。");
            }

            _recordList.Add(record);
            _fieldList.Add(field);
        }

        public ReferenceRecordInfoItem[] GetItems()
        {
            return _items;
        }

        public RecordId[] GetRecordIds()
        {
            return GetItems().Select(item => item.RecordId).ToArray();
        }

        public string[] DisplayStrings()
        {
            return GetItems().Select(item => item.DisplayString).ToArray();
        }

        /// <summary>
        /// Only adjacent entries that share a root record id are merged. E.g. roots A, A, B, A give
        /// three items: A, B, A.
        /// </summary>
        public void Complete()
        {
            List<ReferenceRecordInfoItem> itemList = new List<ReferenceRecordInfoItem>();

            RecordId groupRecordId = RecordId.Empty;
            List<string> textList = new List<string>();

            for (int i = 0; i < _recordList.Count; i++)
            {
                IRecord record = _recordList[i];
                IRootRecord rootRecord = record.GetRootRecord();

                RecordId recordId = rootRecord.Id;
                IField field = _fieldList[i];

                // ReSharper disable once PossibleNullReferenceException
                string text = field == null
                    ? rootRecord.GetCaptionName()
                    : record.GetCellDisplayString(field.Id);

                // Entries whose root record id is empty are dropped. Their text is never added.
                if (recordId.IsEmpty)
                {
                    continue;
                }

                // A change of root id closes the previous group before the new one starts.
                if (!groupRecordId.IsEmpty && recordId != groupRecordId)
                {
                    AddListAndTextClear(itemList, groupRecordId, textList);
                }

                groupRecordId = recordId;

                // Empty texts are skipped, so a group whose texts are all empty shows "(空白)".
                if (!string.IsNullOrEmpty(text))
                {
                    textList.Add(text);
                }
            }

            // The last open group is flushed after the loop. With no non-empty ids, the result is
            // an empty array.
            if (!groupRecordId.IsEmpty)
            {
                AddListAndTextClear(itemList, groupRecordId, textList);
            }

            _items = itemList.ToArray();
        }

        private static void AddListAndTextClear(List<ReferenceRecordInfoItem> itemList, RecordId recordId, List<string> textList)
        {
            ReferenceRecordInfoItem item = new ReferenceRecordInfoItem
            {
                RecordId = recordId, 
                DisplayString = GetDisplayString(textList)
            };
            itemList.Add(item);
            textList.Clear();
        }

        private static string GetDisplayString(List<string> textList)
        {
            if (textList.Count == 0)
            {
                return "(空白)";
            }

            string displayString = string.Join(", ", textList);

            // Joined text longer than 50 characters is cut to 50 characters and "..." is appended.
            if (displayString.Length > MaxDisplayStringLength)
            {
                return displayString.Substring(0, MaxDisplayStringLength) + "...";
            }

            return displayString;
        }
    }

    public class ReferenceRecordInfoItem
    {
        public RecordId RecordId { get; set; }
        public string DisplayString { get; set; }
    }
}
