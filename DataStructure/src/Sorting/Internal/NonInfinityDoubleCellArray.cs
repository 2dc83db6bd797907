/*
 * Caches single-value number cells as doubles for comparison.
 */
namespace DataStructure.Sorting.Internal
{
    internal class NonInfinityDoubleCellArray : CellArray
    {
        private readonly double[] _cells;

        public NonInfinityDoubleCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new double[recordCount];
        }

        public override void SetCell(int index, IRecord record)
        {
            var cell = GetCell(record);
            if (cell is double)
            {
                var d = (double)cell;
                // NaN and non-number cells become negative infinity, so they sort first and tie
                // with each other; for example, NaN and a missing value compare as 0.
                this._cells[index] = double.IsNaN(d) ? double.NegativeInfinity : d;
            }
            else
            {
                this._cells[index] = double.NegativeInfinity;
            }
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            return ElementCompare(cell1, cell2);
        }

        public static int ElementCompare(double d1, double d2)
        {
            if (d1 < d2) return -1;
            if (d1 > d2) return +1;
            return 0;
        }
    }
}
