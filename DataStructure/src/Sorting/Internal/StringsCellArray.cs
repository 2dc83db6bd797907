/*
 * Caches multi-value text cells as string arrays and compares them element by element.
 */
namespace DataStructure.Sorting.Internal
{
    internal class StringsCellArray : CellArray
    {
        private readonly string[][] _cells;

        public StringsCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new string[recordCount][];
        }

        public override void SetCell(int index, IRecord record)
        {
            this._cells[index] = GetCellArray<string>(record);
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            // Uses the same string ordering as the single-value array.
            return ArrayCompare(cell1, cell2, StringCellArray.ElementCompare);
        }
    }
}
