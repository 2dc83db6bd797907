/*
 * Caches multi-value DateTime cells as arrays and compares them element by element through
 * ArrayCompare.
 */
using System;

namespace DataStructure.Sorting.Internal
{
    internal class DateTimesCellArray : CellArray
    {
        private readonly DateTime[][] _cells;

        public DateTimesCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new DateTime[recordCount][];
        }

        public override void SetCell(int index, IRecord record)
        {
            // A cell that is not a DateTime array becomes null, which ArrayCompare sorts first.
            this._cells[index] = GetCellArray<DateTime>(record);
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            return ArrayCompare(cell1, cell2, ElementCompare);
        }

        public static int ElementCompare(DateTime dt1, DateTime dt2)
        {
            if (dt1 < dt2) return -1;
            if (dt1 > dt2) return +1;
            return 0;
        }
    }
}
