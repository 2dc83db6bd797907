/*
 * Caches single-value text cells and orders them with ComparingOperator.CompareString.
 */
using DataStructure.Calculation;

namespace DataStructure.Sorting.Internal
{
    internal class StringCellArray : CellArray
    {
        private readonly string[] _cells;

        public StringCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new string[recordCount];
        }

        public override void SetCell(int index, IRecord record)
        {
            // Non-string cells are stored as null.
            var cell = GetCell(record) as string;
            this._cells[index] = cell;
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            return ElementCompare(cell1, cell2);
        }

        public static int ElementCompare(string str1, string str2)
        {
            return ComparingOperator.CompareString(str1, str2);
        }
    }
}
