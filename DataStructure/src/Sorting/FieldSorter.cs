/*
 * Sorts result objects by a list of table fields. The constructor builds one cell array per usable
 * sort field. SetRecord then fills row `index` in every array and stores the object to return.
 * Sort orders the indices 0..recordCount-1 using this instance as the comparer, then maps them
 * back to the stored objects. Ties fall through to the aid values (when enabled) and then to the
 * original index.
 */
using DataStructure.Sorting.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Sorting
{
    public class FieldSorter<T> : IComparer<int>
    {
        private readonly ITable _table;
        private readonly CellArray[] _cellArrays;
        private readonly int[] _aidOrder;
        private readonly T[] _resultObjects;
        private readonly int _recordCount;

        public FieldSorter(ITable table, SortingField[] sortingFields, int recordCount, bool useAidOrder)
        {
            _table = table;
            // Fields the table does not return, or for which CellArray.Create yields null, are
            // dropped here. They take no part in ordering at all.
            _cellArrays = sortingFields
                .Select(f => this.CreateCellArray(f, recordCount))
                .Where(a => a != null).ToArray();
            // Left null unless requested; SetRecord and Compare both test for null before using
            // it.
            if (useAidOrder) _aidOrder = new int[recordCount];
            _resultObjects = new T[recordCount];
            _recordCount = recordCount;
        }

        private CellArray CreateCellArray(SortingField sortingField, int recordCount)
        {
            var field = _table.GetField(sortingField.FieldId);
            if (field == null) return null;

            var array = CellArray.Create(field, recordCount);
            if (array == null) return null;

            array.DirectionSign = sortingField.DirectionSign;
            return array;
        }

        /// <summary>
        /// Every index from 0 to recordCount-1 should be filled before Sort. An unfilled slot keeps
        /// default(T) in _resultObjects and whatever default the cell arrays hold.
        /// </summary>
        public void SetRecord(int index, IRecord record, T resultObj, int aidValue = 0)
        {
            foreach (var a in _cellArrays) a.SetCell(index, record);
            _resultObjects[index] = resultObj;
            if (_aidOrder != null) _aidOrder[index] = aidValue;
        }

        public T[] Sort()
        {
            var indexes = Enumerable.Range(0, _recordCount).ToArray();
            Array.Sort(indexes, this);
            return indexes.Select(index => _resultObjects[index]).ToArray();
        }

        /// <summary>
        /// Keys are tried in field order, and the first non-zero result decides. Multiplying by
        /// DirectionSign reverses a descending key. The last step makes equal records keep
        /// insertion order: for example, indices 3 and 5 that tie on every key give 3 - 5 = -2, so
        /// 3 sorts first.
        /// </summary>
        public int Compare(int index1, int index2)
        {
            foreach (var a in _cellArrays)
            {
                var order = a.Compare(index1, index2);
                if (order != 0) return order * a.DirectionSign;
            }
            if (_aidOrder != null)
            {
                var order = _aidOrder[index1] - _aidOrder[index2];
                if (order != 0) return order;
            }
            return index1 - index2;
        }
    }
}
