/*
 * Restores deleted grid records by reinserting each record's saved data item into its record
 * manager's source list, working in ascending order of original index. It returns a map from each
 * restored record info to the item that was put back. CanUndelete returns true for any input, so
 * every undelete request is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Infragistics.Windows.DataPresenter;

namespace UiSupporting.UiUtilities
{
    public class BasicUndeleteRecordsStrategy : UndeleteRecordsStrategy
    {
        public BasicUndeleteRecordsStrategy(IList<Record> recordList)
        {
        }

        public override bool CanUndelete(IList<RecordInfo> oldRecordList)
        {
            return true;
        }

        public override IDictionary<RecordInfo, object> Undelete(IList<RecordInfo> oldRecordList)
        {
            // IDictionary<RecordInfo, object> の辞書を作る。
            // この戻り値が、新しく作成しなおしたデータ項目とレコード情報の対応表になる。
            var newItemDictionary = new Dictionary<RecordInfo, object>();

            var undeleteRecordInfos = oldRecordList.ToArray();

            // Sorting by original index refills earlier positions first, so each later index still
            // points to where its item originally sat once the earlier items are back in place.
            Infragistics.CoreUtilities.SortMergeGeneric(undeleteRecordInfos,
                Infragistics.CoreUtilities.CreateComparer(
                    (RecordInfo item1, RecordInfo item2)
                    => item1.DataItemIndex.CompareTo(item2.DataItemIndex)));

            foreach (RecordInfo eachRecordInfo in undeleteRecordInfos)
            {
                System.Collections.IList itemList = eachRecordInfo.RecordManager.SourceItems as System.Collections.IList;

                // Records whose source items are not a non-generic IList are skipped and get no
                // entry in the returned dictionary.
                if (itemList == null)
                {
                    continue;
                }
                else
                {
                    // The index is clamped to Count so that a position past the end appends the
                    // item instead of throwing; for example, index 7 in a list of 5 items inserts
                    // at 5.
                    var index = Math.Min(itemList.Count, eachRecordInfo.DataItemIndex);
                    var item = eachRecordInfo.DataItem;

                    itemList.Insert(index, item);
                    
                    newItemDictionary[eachRecordInfo] = item;
                }
            }

            return newItemDictionary;
        }
    }
}
