/*
 * Stores one record's cell values as an object array laid out by its band, plus one child table
 * per child band keyed by BandId. Cell reads and writes are delegated to the band. The class
 * duplicates a record under a new parent, adopts the contents of an edited root record, rebinds to
 * bands of a new schema, and converts values from a record built on an older schema. Its binary
 * form writes each stored non-calculated, non-null cell as its field index followed by the value,
 * then each non-empty child table after a -2 marker and its band index, and -1 to end.
 */
using DataStructure.Calculation;
using DataStructure.Conversion;
using DataStructure.Util;
using UtilitiesLib.IO;
using DataStructure.Serialization;
using System.Diagnostics;
using DataStructure.Keys;
using System.Collections.Generic;

namespace DataStructure.Impl.Simple
{
    internal class SimpleRecord : IImplRecord, DataStructure.Util.IDuplicatable
    {
        /// <summary>
        /// Both markers are negative so they cannot collide with field indexes, which ReadData
        /// accepts only when they are 0 or more.
        /// </summary>
        private const int MarkRecordTerminator = -1;
        private const int MarkStartChildTable = -2;
        private SimpleBand _band;
        private object[] _cells;
        /// <summary>
        /// Null when the band has no child bands, since the constructor returns before creating it,
        /// and after DeleteData.
        /// </summary>
        private Dictionary<BandId, SimpleChildTable> _childTableDic;

        public IBand Band => _band;
        public IChildTable Parent { get; internal set; }

        internal SimpleSchema RealSchema => _band.RealSchema;
        internal SimpleTable RealTable => RealSchema.RealTable;
        internal LinkManager LinkManager => RealTable.LinkManager;

        /// <summary>
        /// The band is shared and the parent becomes the given child table. Cells are duplicated
        /// through DuplicateArray, and child tables through DuplicateDictionary with this copy as
        /// their context.
        /// </summary>
        protected SimpleRecord(SimpleRecord other, SimpleChildTable parent)
        {
            _band = other._band;
            Parent = parent;
            _cells = other._cells.DuplicateArray();
            _childTableDic = other._childTableDic.DuplicateDictionary(this);
        }

        /// <summary>
        /// Starts with the band's fresh cell array and one empty child table per child band id,
        /// each pointing back to this record.
        /// </summary>
        public SimpleRecord(SimpleBand band)
        {
            _band = band;
            _cells = band.CreateCells();

            var childIds = band.ChildIds;
            if (childIds.Length == 0) return;

            var schema = band.Schema;
            _childTableDic = new Dictionary<BandId, SimpleChildTable>();
            foreach (var childId in childIds)
            {
                var childBand = schema.GetBand(childId);
                var child = new SimpleChildTable(childBand, this);
                _childTableDic.Add(childId, child);
            }
        }

        public object Duplicate(object context)
        {
            // The context is the owning child table; SimpleRootRecord's copy constructor passes
            // null.
            return new SimpleRecord(this, (SimpleChildTable)context);
        }

        internal void DeleteData()
        {
            // After this, GetChildTable returns null and every child table is dropped.
            _cells = UtilitiesLib.Basic.ConstData.EmptyObjects;
            _childTableDic = null;
        }

        /// <summary>
        /// rawMode is passed through; the error flag is false here and true in GetCellOrError.
        /// </summary>
        public object GetCell(FieldId fieldId, bool rawMode = false) => _band.GetCell(_cells, fieldId, this, false, rawMode);

        public object GetCellOrError(FieldId fieldId) => _band.GetCell(_cells, fieldId, this, true);

        public void SetCell(FieldId fieldId, object value)
        {
            _band.SetCell(_cells, fieldId, value);
        }

        public IChildTable GetChildTable(BandId bandId)
        {
            // Returns null for records without child bands or with deleted data, and for an id
            // that is not among the children.
            if (_childTableDic == null) return null;
            _childTableDic.TryGetValue(bandId, out var result);
            return result;
        }

        protected object GetFirstCell()
        {
            var fieldIds = _band.FieldIds;
            // Used by ToString; it is null when the band has no fields.
            if (fieldIds.Length == 0) return null;
            return GetCell(fieldIds[0], false);
        }

        /// <summary>
        /// Adopts the new record's cell array and child tables by reference instead of copying
        /// them. The child tables are first reparented to this record and rebound to this record's
        /// schema.
        /// </summary>
        internal void UpdateContentsReal(SimpleRootRecord newRecord)
        {
            _cells = newRecord._cells;

            RewriteParent(newRecord._childTableDic, this);
            RewriteBand(newRecord._childTableDic, _band.Schema);

            _childTableDic = newRecord._childTableDic;
        }

        private static void RewriteParent(Dictionary<BandId, SimpleChildTable> childTableDic, IRecord record)
        {
            if (childTableDic == null) return;

            foreach (var pair in childTableDic)
            {
                var childBandId = pair.Key;
                var childTable = pair.Value;
                childTable.Parent = record;
            }
        }

        private static void RewriteBand(Dictionary<BandId, SimpleChildTable> childTableDic, ISchema schema)
        {
            if (childTableDic == null) return;

            foreach (var pair in childTableDic)
            {
                var childBandId = pair.Key;
                var childTable = pair.Value;
                childTable.RewriteBand(schema);
            }
        }

        internal void RewriteBand(ISchema schema)
        {
            // If the new schema has no band with this id, the old band is kept; child tables are
            // rebound either way.
            var newBand = schema.GetBand(_band.Id);
            if (newBand != null) _band = newBand as SimpleBand;

            RewriteBand(_childTableDic, schema);
        }

        /// <summary>
        /// For each field with a converter entry, AlwaysNullFunc skips the field and keeps the
        /// fresh default. A null converter copies the raw old value, and any other converter
        /// transforms it. A null result is never written. Child tables are then matched by band id
        /// and converted recursively, and those missing on either side are skipped.
        /// </summary>
        internal void ConvertFrom(SimpleRecord oldRecord, ConverterManager converterManager)
        {
            var converters = converterManager.GetConverters(_band.Id);
            foreach (var fieldId in converters.FieldIds)
            {
                var converter = converters[fieldId];
                if (converter == FieldValueConverter.AlwaysNullFunc)
                    continue;

                var oldValue = oldRecord.GetCell(fieldId, true);
                if (converter != null)
                    oldValue = converter(oldValue);
                if (oldValue != null)
                    SetCell(fieldId, oldValue);
            }

            if (_childTableDic == null || oldRecord._childTableDic == null) return;

            foreach (var pair in _childTableDic)
            {
                var childBandId = pair.Key;
                var childTable = pair.Value;

                var oldChildTable = oldRecord.GetChildTable(childBandId) as SimpleChildTable;
                if (oldChildTable == null) continue;

                childTable.ConvertFrom(oldChildTable, converterManager);
            }

        }

        internal void WriteData(BinaryEncoder encoder, RecordSerializingContext recordContext)
        {
            var fields = Band.GetFields();
            foreach (var field in fields)
            {
                // Calculated values are not stored, and null cells are omitted, so on reading they
                // keep the fresh record's default.
                if (field.IsCalculated()) continue;

                var value = GetCell(field.Id, false);
                if (value == null) continue;

                encoder.WriteInt(field.Id.FieldIndex);
                encoder.WriteObject(value, field.GetCellType(), field.IsMultiValue);
            }

            if (_childTableDic != null)
            {
                foreach (var childTablePair in _childTableDic)
                {
                    var childBandId = childTablePair.Key;
                    var childTable = childTablePair.Value;

                    // オートナンバー用に子行も保存しなければならない。
                    if (childTable.GetRecordCount() == 0) continue;

                    // For example, a child band with index 3 writes -2, then 3, then its records.
                    // An empty child table writes nothing.
                    encoder.WriteInt(MarkStartChildTable);
                    encoder.WriteInt(childBandId.Value);
                    childTable.WriteRecords(encoder, childBandId, recordContext);
                }
            }

            encoder.WriteInt(MarkRecordTerminator);
        }

        internal void ReadData(BinaryEncoder encoder, RecordSerializingContext recordContext)
        {
            int index;
            // Each pass reads one marker. A non-negative value is a field index whose value type
            // comes from the current field definition, so the band must contain that field. A -2
            // starts a child table, and any other negative value is rejected.
            while ((index = encoder.ReadInt()) != MarkRecordTerminator)
            {
                if (index >= 0)
                {
                    var fieldId = this.GetFieldId(index);
                    var field = Band.GetField(fieldId);
                    SerializingException.Check(field != null, "fieldが見つからない：" + fieldId);

                    var value = encoder.ReadObject(field.GetCellType(), field.IsMultiValue);
                    SetCell(fieldId, value);
                }
                else if (index == MarkStartChildTable)
                {
                    SerializingException.Check(_childTableDic != null, "予期しない子行がある。");

                    // The predicate rejects a negative child band index.
                    var childBandIndex = encoder.ReadInt(index => index >= 0);
                    var childBandId = this.GetBandId(childBandIndex);
                    SerializingException.Check(_childTableDic.ContainsKey(childBandId), "子 table が存在しない：" + childBandId);

                    // The records are read with the real band from RealSchema, not with the child
                    // table's current band.
                    var childBand = RealSchema.GetRealBand(childBandId);

                    _childTableDic[childBandId].ReadRecords(encoder, childBand, recordContext);
                }
                else
                    throw new SerializingException("不正な field index：" + index);
            }
        }

        //
        // debug
        //

        public override string ToString()
        {
            // Debug display showing the band and the first cell's value.
            return new { Band, FirstCell = GetFirstCell() }.ToString();
        }

        [Conditional("DEBUG")]
        static void VerifyOtherParent(SimpleRecord other)
        {
        }
    }
}
