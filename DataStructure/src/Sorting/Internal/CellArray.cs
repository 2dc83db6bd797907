/*
 * Per-record cache of one sort key. Create picks the subclass that matches the field's actual data
 * type and whether it holds multiple values. SetCell fills the value for a record index, and
 * Compare orders two indexes by their cached values. A null field gives EmptyCellArray, and an
 * unsupported data type gives null.
 */
using System;

namespace DataStructure.Sorting.Internal
{
    /// <summary>
    /// 一つの並び替え条件に相当するセル配列。
    /// </summary>
    internal abstract class CellArray
    {
        /// <summary>
        /// 対象フィールド。
        /// </summary>
        public IField Field { get; private set; }

        public FieldId FieldId { get; private set; }

        /// <summary>
        /// 並び替え条件の方向に応じて、値に1または-1を掛ける。
        /// 方向が降順のときは値がnull以外の場合に-1。
        /// </summary>
        public int DirectionSign { get; set; }

        protected CellArray(IField field)
        {
            Field = field;
            if (field != null) FieldId = field.Id;
        }

        public abstract void SetCell(int index, IRecord record);

        public abstract int Compare(int index1, int index2);

        protected object GetCell(IRecord record)
        {
            return record.GetCell(FieldId, false);
        }

        protected TElement[] GetCellArray<TElement>(IRecord record)
        {
            return GetCell(record) as TElement[];
        }

        /// <summary>
        /// Nulls sort before any array. Otherwise elements are compared pairwise, and the first
        /// difference decides. If one array is a prefix of the other, the shorter one comes first:
        /// [1,2] against [1,2,3] gives -1.
        /// </summary>
        protected int ArrayCompare<T>(T[] arr1, T[] arr2, Func<T, T, int> elementCompareFunc)
        {
            if (arr1 == null || arr2 == null)
            {
                if (arr1 == null && arr2 == null) return 0;
                if (arr1 != null) return +1;
                return -1;
            }
            var len = Math.Min(arr1.Length, arr2.Length);
            for (var i = 0; i < len; i++)
            {
                var r = elementCompareFunc(arr1[i], arr2[i]);
                if (r != 0) return r;
            }
            if (arr1.Length > len) return +1;
            if (arr2.Length > len) return -1;

            return 0;
        }

        /// <summary>
        /// セル配列を新規作成する。
        /// </summary>
        public static CellArray Create(IField field, int recordCount)
        {
            // A single-value link and a multi-value link both use LinkCellArray, which handles
            // either cell shape.
            if (field == null) return new EmptyCellArray();
            var dt = field.GetActualDataType();
            if (field.IsMultiValue)
            {
                switch (dt)
                {
                    case DataType.ShortText:
                    case DataType.LongText: return new StringsCellArray(field, recordCount);
                    case DataType.Number: return new NonInfinityDoublesCellArray(field, recordCount);
                    case DataType.DateTime: return new DateTimesCellArray(field, recordCount);
                    case DataType.TableLink: return new LinkCellArray(field, recordCount);
                    case DataType.AutoLink: return new LinkCellArray(field, recordCount);
                    default: return null;
                }
            }
            switch (dt)
            {
                case DataType.ShortText:
                case DataType.LongText: return new StringCellArray(field, recordCount);
                case DataType.Number: return new NonInfinityDoubleCellArray(field, recordCount);
                case DataType.DateTime: return new DateTimeCellArray(field, recordCount);
                case DataType.TableLink: return new LinkCellArray(field, recordCount);
                case DataType.AutoLink: return new LinkCellArray(field, recordCount);
                default: return null;
            }
        }
    }
}
