/*
 * Sorts link fields by the caption field of the linked table. It resolves each record's linked
 * record and hands it to a CellArray built for that caption field, which caches and compares the
 * values.
 */
namespace DataStructure.Sorting.Internal
{
    internal class LinkCellArray : CellArray
    {
        private readonly ITable _linkTable;
        private readonly CellArray _cellArray;

        public LinkCellArray(IField field, int recordCount)
            : base(field)
        {
            var db = field.GetDatabase();
            var linkTableId = field.LinkInfo.LinkTableId;
            this._linkTable = db.GetTable(linkTableId);

            var titleField = this._linkTable.GetField(this._linkTable.Schema.CaptionFieldId);
            // The inner array has the same record count, so indexes map one to one.
            this._cellArray = Create(titleField, recordCount);
        }

        public override void SetCell(int index, IRecord record)
        {
            var recordId = RecordId.Empty;
            var cell = GetCell(record);
            if (cell is RecordId)
            {
                recordId = (RecordId)cell;
            }
            else
            {
                // For a multi-value link only the first linked id is used; an empty array or other
                // value keeps RecordId.Empty.
                var recordIds = cell as RecordId[];
                if (recordIds != null && recordIds.Length > 0)
                {
                    recordId = recordIds[0];
                }
            }
            var linkRecord = this._linkTable.GetRecord(recordId);
            this._cellArray.SetCell(index, linkRecord);
        }

        public override int Compare(int index1, int index2)
        {
            return this._cellArray.Compare(index1, index2);
        }
    }
}
