/*
 * Holds a table's ordered list of formatting rules, with helpers that build it from content arrays
 * and write it back.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Util;

namespace UiSupporting.ConditionalFormatting
{
    public class ConditionalFormattingTableItemList : List<ConditionalFormattingTableItem>
    {
        internal static ConditionalFormattingTableItemList Create(ConditionalFormattingTableItemContent[] contents, TableId tableId, IdCreator idCreator)
        {
            var list = new ConditionalFormattingTableItemList();

            // A null contents array gives an empty list.
            if(contents != null)
            {
                list.AddRange(contents.Select(c => ConditionalFormattingTableItem.Create(c, tableId, idCreator)));
            }

            return list;
        }

        /// <summary>
        /// Takes a dictionary pair so it can be passed straight to Select over a table-keyed
        /// dictionary. A null list writes null Items.
        /// </summary>
        internal static ConditionalFormattingTableItemListContent GetContent(KeyValuePair<TableId, ConditionalFormattingTableItemList> pair)
        {
            var content = new ConditionalFormattingTableItemListContent() { Table = pair.Key.Value };

            content.Items = pair.Value?.Select(item => item.GetContent()).ToArray();

            return content;
        }
    }
}
