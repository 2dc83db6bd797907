/*
 * Caches each record's DateTime cell as a tick count, so Compare is a plain long comparison.
 */
using System;

namespace DataStructure.Sorting.Internal
{
    internal class DateTimeCellArray : CellArray
    {
        private readonly long[] _cells;

        public DateTimeCellArray(IField field, int recordCount)
            : base(field)
        {
            this._cells = new long[recordCount];
        }

        public override void SetCell(int index, IRecord record)
        {
            var cell = GetCell(record);
            if (cell is DateTime)
            {
                var dt = (DateTime)cell;
                this._cells[index] = dt.Ticks;
            }
            else
            {
                // A missing or non-DateTime cell becomes long.MinValue, which sorts before every
                // real date.
                this._cells[index] = long.MinValue;
            }
        }

        public override int Compare(int index1, int index2)
        {
            var cell1 = this._cells[index1];
            var cell2 = this._cells[index2];
            return ElementCompare(cell1, cell2);
        }

        public static int ElementCompare(long l1, long l2)
        {
            if (l1 < l2) return -1;
            if (l1 > l2) return +1;
            return 0;
        }
    }
}
