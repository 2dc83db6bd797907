using System.Collections.Generic;
using DataStructure;

namespace Main.FileExchange.Import
{
    /// <summary>
    /// What the import setting window hands to the confirm window: the file, how to read it, the
    /// table, which column goes to which root field, and optionally the key fields that find an
    /// existing record to update instead of adding a new one.
    /// </summary>
    public class ImportSettingModel
    {
        public string Path { get; set; }

        public ImportFormat Format { get; set; } = ImportFormat.Auto;

        public ImportCharCode CharCode { get; set; } = ImportCharCode.Auto;

        public TableId TableId { get; set; }

        /// <summary>
        /// The first line holds item names and is not imported.
        /// </summary>
        public bool FirstLineIsItemName { get; set; } = true;

        /// <summary>
        /// Column index (0 based) to root field. Several columns may go to one multi-value field.
        /// </summary>
        public IList<KeyValuePair<int, FieldId>> Assignments { get; } = new List<KeyValuePair<int, FieldId>>();

        /// <summary>
        /// Empty: every line adds a record. Otherwise a line whose values of these fields match an
        /// existing record updates that record, and other lines add records.
        /// </summary>
        public IList<FieldId> KeyFieldIds { get; } = new List<FieldId>();

        public TableId GetTableId()
        {
            return TableId;
        }

        public void Assign(int column, FieldId fieldId)
        {
            Assignments.Add(new KeyValuePair<int, FieldId>(column, fieldId));
        }
    }
}
