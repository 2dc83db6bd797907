/*
 * Caches multi-value number cells as double arrays and compares them through ArrayCompare.
 */
namespace DataStructure.Sorting.Internal
{
    internal class NonInfinityDoublesCellArray : CellArray
    {
        private readonly double[][] _cells;

        public NonInfinityDoublesCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new double[recordCount][];
        }

        public override void SetCell(int index, IRecord record)
        {
            this._cells[index] = GetCellArray<double>(record);
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            // Elements are used as stored; a NaN element compares as 0 against anything.
            return ArrayCompare(cell1, cell2, NonInfinityDoubleCellArray.ElementCompare);
        }
    }
}
