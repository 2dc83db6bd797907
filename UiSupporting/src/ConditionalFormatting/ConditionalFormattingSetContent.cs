/*
 * Plain serializable data for a whole formatting set: per-table rule arrays keyed by the table's
 * raw int id, and the common items.
 */
using System;

namespace UiSupporting.ConditionalFormatting
{
    [Serializable]
    public class ConditionalFormattingSetContent
    {
        public ConditionalFormattingTableItemListContent[] TableItemLists { get; set; }
        public ConditionalFormattingCommonItemContent[] CommonItems { get; set; }
    }

    [Serializable]
    public class ConditionalFormattingTableItemListContent
    {
        public int Table { get; set; }
        public ConditionalFormattingTableItemContent[] Items { get; set; }
    }
}
