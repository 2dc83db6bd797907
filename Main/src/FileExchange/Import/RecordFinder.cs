/*
 * Matches incoming data to existing table records by the values of a chosen set of key fields. The
 * constructor groups the cell items by field, giving one entry per single-value item and one
 * merged entry per multi-value field. It then scans every record of the table once and indexes
 * record IDs by their key values. Find and FindMulti build a key from a context through the same
 * field entries and look it up in that index, so keys on both sides have one slot per entry, in
 * the same order. The index is built once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using UtilitiesLib.Basic;

namespace Main.FileExchange.Import
{
    public class RecordFinder
    {
        private readonly CellField[] _cellFields;
        private readonly Dictionary<RecordKey, RecordIdInfo> _recordIdInfoDic = new Dictionary<RecordKey, RecordIdInfo>();

        public RecordFinder(ITable table, ICellItem[] rootFieldItems)
        {
            var cellFields = new List<CellField>();
            var cellFieldMultis = new Dictionary<FieldId, CellFieldMulti>();
            foreach (var fieldItem in rootFieldItems) {
                var field = fieldItem.Field;
                // Several items for the same multi-value field share one CellFieldMulti, added to
                // cellFields at its first occurrence; each single-value item gets its own entry
                // even if its field repeats.
                if (field.IsMultiValue) {
                    CellFieldMulti cellField;
                    if (!cellFieldMultis.TryGetValue(field.Id, out cellField)) {
                        cellField = new CellFieldMulti {Field = field, ItemList = new List<ICellItem>()};
                        cellFieldMultis[field.Id] = cellField;
                        cellFields.Add(cellField);
                    }
                    cellField.ItemList.Add(fieldItem);
                } else {
                    var cellField = new CellFieldSingle {Field = field, Item = fieldItem};
                    cellFields.Add(cellField);
                }
            }
            _cellFields = cellFields.ToArray();
            // The table side reads fields in the same order as _cellFields, so table keys and
            // context keys line up slot by slot.
            FieldId[] fieldIds = cellFields.Select(cellField => cellField.Field.Id).ToArray();
            MakeRecordIdInfoDic(table, fieldIds, _recordIdInfoDic);
        }

        private static void MakeRecordIdInfoDic(ITable table, FieldId[] fieldIds, Dictionary<RecordKey, RecordIdInfo> recordIdInfoDic)
        {
            foreach (var record in table) {
                var recordKey = new RecordKey(fieldIds.Select(id => (object)record.GetCell(id, false)).ToArray());
                RecordIdInfo recordIdInfo;
                // Records with equal key values share one RecordIdInfo, with their IDs kept in
                // table enumeration order.
                if (recordIdInfoDic.TryGetValue(recordKey, out recordIdInfo)) {
                    recordIdInfo.Add(record.Id);
                } else {
                    recordIdInfoDic[recordKey] = new RecordIdInfo(record.Id);
                }
            }
        }

        /// <summary>
        /// Returns the first record with a matching key, or RecordId.Empty when none matches;
        /// multiHit is set when two or more records share the key, and the caller still gets only
        /// the first.
        /// </summary>
        public RecordId Find(object context, out bool multiHit)
        {
            var key = GetRecordKey(context);
            multiHit = false;
            RecordIdInfo recordIdInfo;
            if (_recordIdInfoDic.TryGetValue(key, out recordIdInfo)) {
                if (recordIdInfo.Count > 1) {
                    multiHit = true;
                }
                return recordIdInfo.RecordId;
            }
            return RecordId.Empty;
        }

        /// <summary>
        /// Returns all matching record IDs as a new array, or null rather than an empty array when
        /// the key is unknown.
        /// </summary>
        public RecordId[] FindMulti(object context)
        {
            var key = GetRecordKey(context);
            RecordIdInfo recordIdInfo;
            if (_recordIdInfoDic.TryGetValue(key, out recordIdInfo)) {
                return recordIdInfo.GetRecordIds();
            }
            return null;
        }

        public RecordKey GetRecordKey(object context)
        {
            return new RecordKey(_cellFields.Select(cellField => cellField.GetValue(context)).ToArray());
        }

        private abstract class CellField
        {
            public IField Field { get; set; }

            public abstract object GetValue(object context);
        }

        private class CellFieldSingle : CellField
        {
            public ICellItem? Item { get; set; }

            public override object? GetValue(object context)
            {
                return Item.GetValue(context);
            }
        }

        private class CellFieldMulti : CellField
        {
            public List<ICellItem>? ItemList { get; set; }

            /// <summary>
            /// Collects non-null values from every item of the field and flattens one level of
            /// arrays: items giving [a, null, b] and c produce [a, b, c]; if nothing remains the
            /// value is null, not an empty array.
            /// </summary>
            public override object? GetValue(object context)
            {
                var list = new List<object>();
                foreach (var item in ItemList) {
                    var value = item.GetValue(context, true);
                    if (value is Array array) {
                        foreach (var v in array) {
                            if (v != null) {
                                list.Add(v);
                            }
                        }
                    } else {
                        if (value != null) {
                            list.Add(value);
                        }
                    }
                }
                if (list.Count == 0) {
                    return null;
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// The values array is held as given and its hash is computed once, so the array must not
        /// change after the key is stored in a dictionary; equality is decided by ArrayEquals.
        /// </summary>
        public class RecordKey : IEquatable<RecordKey>
        {
            private readonly object[] _values;
            private readonly int _hashCode;

            public RecordKey(object[] values)
            {
                _values = values;
                _hashCode = CalculateArrayHashCode(values);
            }

            private static int CalculateArrayHashCode(Array array)
            {
                if (array == null) {
                    return 0;
                }
                // The hash is a sum of element hashes that recurses into nested arrays and counts
                // null as 0, so [x, y] and [y, x] hash alike and only Equals tells them apart.
                int hashCode = 0;
                foreach (var obj in array) {
                    hashCode += CalculateObjectHashCode(obj);
                }
                return hashCode;
            }

            private static int CalculateObjectHashCode(object obj)
            {
                if (obj == null) {
                    return 0;
                }
                if (!(obj is Array array)) {
                    return obj.GetHashCode();
                }
                return CalculateArrayHashCode(array);
            }

            public bool Equals(RecordKey? other)
            {
                if (other is null) {
                    return false;
                }
                return _values.ArrayEquals(other._values);
            }

            public override bool Equals(object? obj)
            {
                if (obj is null) {
                    return false;
                }
                // Requires the exact same runtime type, so an instance of a derived class never
                // equals a RecordKey.
                if (obj.GetType() != GetType()) {
                    return false;
                }
                return Equals((RecordKey)obj);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }
        }

        private class RecordIdInfo
        {
            private readonly List<RecordId> _recordIdList = new List<RecordId>();

            public int Count => _recordIdList.Count;
            /// <summary>
            /// The constructor always adds one ID, so Count is at least 1 and this is the first
            /// record added.
            /// </summary>
            public RecordId RecordId => _recordIdList.FirstOrDefault();

            public RecordIdInfo(RecordId recordId)
            {
                Add(recordId);
            }

            public void Add(RecordId recordId)
            {
                _recordIdList.Add(recordId);
            }

            public RecordId[] GetRecordIds()
            {
                return _recordIdList.ToArray();
            }
        }

        public interface ICellItem
        {
            IField Field { get; }
            object? GetValue(object context, bool allowArray = false);
        }
    }
}
