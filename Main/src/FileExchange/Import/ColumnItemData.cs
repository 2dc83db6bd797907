using System.Collections.Generic;

namespace Main.FileExchange.Import
{
    /// <summary>
    /// One column of a file to import: its position, the text of its first line (the item name
    /// when the first line holds names) and up to ten sample values for the assignment list.
    /// </summary>
    public class ColumnItemData
    {
        public int Index { get; }

        public string FirstItem { get; }

        public IList<string> SampleItems { get; }

        public ColumnItemData(int index, string firstItem, IList<string> sampleItems)
        {
            Index = index;
            FirstItem = firstItem;
            SampleItems = sampleItems;
        }
    }
}
