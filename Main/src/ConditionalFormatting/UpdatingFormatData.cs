/*
 * Holds pending conditional-formatting edits for one table: that table's item list and a common
 * item list. Compare builds a serializable snapshot of each side while holding the database access
 * lock, and lets JsonUtility compare them. MergeContent, under the same lock, builds a new set
 * from an existing one. It keeps every other table's list, puts in this table's list and adds
 * these common items. It then returns the new set's content.
 */
using DataStructure;
using System.Collections.Generic;
using System.Linq;
using UiSupporting.ConditionalFormatting;
using UtilitiesLib.Basic;

namespace Main.ConditionalFormatting
{
    public class UpdatingFormatData
    {
        public TableId TableId { get; }
        public ConditionalFormattingTableItemList TableItemList { get; }
        public IList<ConditionalFormattingCommonItem> CommonItemList { get; }

        public UpdatingFormatData(TableId tableId, ConditionalFormattingTableItemList tableItemList, IList<ConditionalFormattingCommonItem> commonItemList)
        {
            TableId = tableId;
            TableItemList = tableItemList;
            CommonItemList = commonItemList;
        }

        public bool Compare(UpdatingFormatData other, IDatabase db)
        {
            using (db.BeginAccessLock())
            {
                return JsonUtility.SerializingCompare(GetContent(), other?.GetContent());
            }
        }

        private Content GetContent()
        {
            // A null list gives a null array in the snapshot, not an empty one.
            return
                new Content
                {
                    Table = TableId.Value,
                    TableItems = TableItemList?.Select(item => item.GetContent()).ToArray(),
                    CommonItems = CommonItemList?.Select(item => item.GetContent()).ToArray()
                };
        }

        /// <summary>
        /// The serialization shape used only for comparison; Table holds the raw id value.
        /// </summary>
        public class Content
        {
            public int Table { get; set; }
            public ConditionalFormattingTableItemContent[] TableItems { get; set; }
            public ConditionalFormattingCommonItemContent[] CommonItems { get; set; }
        }

        public ConditionalFormattingSetContent MergeContent(ConditionalFormattingSet set, IDatabase db)
        {
            using (db.BeginAccessLock())
            {
                var param = new ConditionalFormattingSet.Param();
                foreach (var pair in set.TableItemListDic)
                {
                    var tableId = pair.Key;
                    // This table's old entry is always skipped, so it is replaced when
                    // TableItemList is set and dropped from the merged set when TableItemList is
                    // null.
                    if (tableId != TableId)
                    {
                        param.TableItemListDic[tableId] = pair.Value;
                    }
                }
                if (TableItemList != null)
                {
                    param.TableItemListDic[TableId] = TableItemList;
                }
                if (CommonItemList != null)
                {
                    // This method does not copy the source set's common items; it adds only this
                    // object's common items, and none when the list is null.
                    param.CommonItemList.AddRange(CommonItemList);
                }

                var mergedSet = new ConditionalFormattingSet(param);
                return mergedSet.GetContent();
            }
        }
    }
}
