using System.Collections.Generic;

namespace Main.FileExchange.Export
{
    public class ExportViewRecord
    {
        private readonly IList<string> _itemList;

        public int RecordNo { get; set; }
        public int ItemCount
        {
            get { return _itemList.Count; }
        }

        public ExportViewRecord(IList<string> list)
        {
            _itemList = list;
        }

        /// <summary>
        /// For index 3 this gives "[3]".
        /// </summary>
        public static string GetItemName(int index)
        {
            return string.Format("[{0}]", index);
        }

        public string this[int index]
        {
            get
            {
                // An out-of-range index returns null instead of throwing.
                if (index >= 0 && index < ItemCount)
                {
                    return _itemList[index];
                }
                return null;
            }
        }

        /// <summary>
        /// Each stored string becomes one CSV field in list order, and one record is ended even
        /// when the list is empty.
        /// </summary>
        public void Write(CsvHelper.CsvWriter csvWriter)
        {
            foreach (var item in _itemList)
            {
                csvWriter.WriteField(item);
            }
            csvWriter.NextRecord();
        }
    }
}
