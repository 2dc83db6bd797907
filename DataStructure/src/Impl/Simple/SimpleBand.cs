/*
 * SimpleBand holds one band of a table schema: its fields, indexed by field id, and the ids of its
 * child bands. It also maps each field to its slot in a record's cell array. Slot 0 of the field
 * array is never used, so a field id maps to cell index id minus one. GetCell reads a cell by the
 * field's data type. Link cells drop deleted records, auto-link cells are looked up through the
 * link manager, and calculated cells are computed and cached in the cell array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure.Calculation;
using DataStructure.Serialization;
using DataStructure.Util;
using UtilitiesLib.Collections;

namespace DataStructure.Impl.Simple
{
	internal class SimpleBand : IImplBand, DataStructure.Util.IDuplicatable
	{
		public ISchema Schema => _schema;
		private SimpleSchema _schema;
		public BandId Id { get; private set; }
		public BandId ParentId { get; private set; }
		public string Name { get; set; }
		public FieldId[] FieldIds { get; private set; }
		public BandId[] ChildIds => _childBandIdList.ToArray();
		internal SimpleSchema RealSchema => _schema;
		internal SimpleTable RealTable => _schema.RealTable;
		internal LinkManager LinkManager => RealTable.LinkManager;

		/// <summary>
		/// Indexed by field index, so its length is MaxFieldId + 1 and it grows when SetFields
		/// assigns new ids.
		/// </summary>
		private SimpleField[] _fieldsById;
		/// <summary>
		/// Always 1 here: field index 0 is invalid, so cells are offset by one. For example, a
		/// field array of length 4 gives cells of length 3, and field 2 maps to cell 1.
		/// </summary>
		private int _indexOffset;
		private readonly List<BandId> _childBandIdList = new List<BandId>();

		/// <summary>
		/// Copy constructor used by Duplicate; fields are duplicated with the new band as their
		/// context so they point back at the copy.
		/// </summary>
		private SimpleBand(SimpleBand other, SimpleSchema newSchema)
		{
			_schema = newSchema;
			_fieldsById = DataUtility.DuplicateArray(other._fieldsById, this);
			_indexOffset = other._indexOffset;
			_childBandIdList = DataUtility.DuplicateList(other._childBandIdList);
			Id = other.Id;
			ParentId = other.ParentId;
			Name = other.Name;
			FieldIds = DataUtility.DuplicateArray(other.FieldIds);
		}

		/// <summary>
		/// Takes field, child and name data from another band but keeps this band's Id and schema.
		/// FieldIds ends up referring to the same array as newBand.
		/// </summary>
		internal void UpdateFrom(SimpleBand newBand)
		{
			_fieldsById = DataUtility.DuplicateArray(newBand._fieldsById, this);
			_indexOffset = newBand._indexOffset;
			_childBandIdList.Clear();
			_childBandIdList.AddRange(newBand._childBandIdList);
			ParentId = newBand.ParentId;
			Name = newBand.Name;
			FieldIds = newBand.FieldIds;
		}

		public SimpleBand(SimpleTable table, BandContent? content = null)
		{
			Id = BandId.Get(table, content?.Id ?? 0);
			_indexOffset = 1;
			if (content == null) {
				// With no content there is only the unused slot 0, so GetMaxFieldId returns 0 and
				// cells are empty.
				_fieldsById = new SimpleField[_indexOffset];
				FieldIds = FieldId.EmptyArray;
			} else {
				Name = content.Name;
				ParentId = content.GetParentId(table);
				var childIds = content.GetChildIds(table);
				_childBandIdList.AddRange(childIds);
				// The array is sized before SetFields, because SetFields starts its new table from
				// this length.
				_fieldsById = new SimpleField[content.MaxFieldId + 1];
				var list = content.GetFields().Select(fieldContent => new SimpleField(table, this, fieldContent));
				SetFields(new List<IField>(list));
			}
		}

		public object Duplicate(object? context)
		{
			// The context must be the SimpleSchema that will own the copy.
			return new SimpleBand(this, (context as SimpleSchema)!);
		}

		internal void SetIdSchema(int idIndex, SimpleSchema schema)
		{
			Id = new BandId(idIndex);
			SetSchema(schema);
		}

		internal void SetSchema(SimpleSchema schema)
		{
			_schema = schema;
		}

		/// <summary>
		/// Fields are nulled but the array keeps its length, so GetMaxFieldId and the cell layout
		/// stay the same.
		/// </summary>
		internal void Clear()
		{
			FieldIds = FieldId.EmptyArray;
			for (var i = 0; i < _fieldsById.Length; i++) {
				_fieldsById[i] = null!;
			}

			_childBandIdList.Clear();
		}

		public int GetMaxFieldId()
		{
			return _fieldsById.Length - 1;
		}

		public IField? GetField(FieldId fieldId)
		{
			// Index 0, negative ids and ids past the end return null rather than throwing.
			return fieldId.FieldIndex is var i and > 0 && i < _fieldsById.Length ? _fieldsById[i] : null;
		}

		/// <summary>
		/// Rebuilds the id table from the given fields only, so fields missing from the list
		/// disappear. The table starts at the current length, so ids never shrink. A field with an
		/// empty id gets dic.Count, the slot just past the current end. For example, with length 4
		/// and fields 1 and 3 plus one new field, the new field gets 4 and the table has length 5.
		/// FieldIds keeps the caller's order and is read after the new ids are assigned.
		/// </summary>
		public void SetFields(IList<IField> fields)
		{
			var dic = new FlexibleList<SimpleField>();
			dic.SetCount(_fieldsById.Length, false);
			dic[0] = null!;
			var length = fields.Count;
			for (var i = 0; i < length; i++) {
				var field = (SimpleField)fields[i];
				var fieldId = field.Id;
				var id = fieldId.FieldIndex;
				if (fieldId.IsEmpty) {
					id = dic.Count;
					field.SetIdBand(id, this);
				}

				dic[id] = field;
			}

			FieldIds = fields.Select(f => f.Id).ToArray();
			_fieldsById = dic.ToArray();
		}

		public IEnumerable<IBand> GetChildren()
		{
			// Child ids the schema cannot resolve are skipped.
			return from bandId in _childBandIdList select _schema.GetBand(bandId) into band where band != null select band;
		}

		public void AddChild(IBand band)
		{
			AddChildCore(band);
		}

		private void AddChildCore(IBand band)
		{
			var simpleBand = (SimpleBand)band;
			_childBandIdList.Add(simpleBand.Id);
			// The parent link is set on the child, so both sides stay in step.
			simpleBand.ParentId = Id;
		}

		public void SetChildren(IBand[] bands)
		{
			// Old children are dropped from the list, but their ParentId is left as it was.
			_childBandIdList.Clear();
			foreach (var band in bands) {
				AddChildCore(band);
			}
		}

		public IRecord CreateRecord()
		{
			return new SimpleRecord(this);
		}

		internal object[] CreateCells()
		{
			return new object[_fieldsById.Length - _indexOffset];
		}

		/// <summary>
		/// The cell index and the field index are both range-checked; an unknown or removed field
		/// yields null. rawMode returns a link cell as stored, and throwIfError turns an
		/// error-valued calculation into an exception.
		/// </summary>
		internal object? GetCell(object[] cells, FieldId fieldId, IRecord record, bool throwIfError = false, bool rawMode = false)
		{
			var index = fieldId.FieldIndex - _indexOffset;
			if (index < 0 || index >= cells.Length) {
				return null;
			}

			var fieldIndex = fieldId.FieldIndex;
			if (fieldIndex < 0 || fieldIndex >= _fieldsById.Length) {
				return null;
			}

			var field = _fieldsById[fieldIndex];
			if (field == null) {
				return null;
			}

			return field.DataType switch {
				DataType.ShortText => cells[index],
				DataType.LongText => cells[index],
				DataType.Number => cells[index],
				DataType.DateTime => cells[index],
				DataType.TableLink => rawMode ? cells[index] : GetExistRecordIds(cells[index], field),
				DataType.AutoLink => GetRecordIdsForAutoLink(cells, field, record),
				DataType.Calculation => GetCalculatedValue(cells, index, field, record, throwIfError),
				_ => throw new ArgumentOutOfRangeException()
			};
		}

		private static object? GetCalculatedValue(object[] cells, int index, IImplField field, IRecord record, bool throwIfError)
		{
			var value = GetCalculatedCellValue(cells, index, field, record);
			if (throwIfError && value.Status.IsError) {
				throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, "エラー値を参照しています。(" + field.GetTable().Name + "テーブルの" + field.Name + "フィールド)");
			}

			return value.Value;
		}

		/// <summary>
		/// A cached value is reused only while its status is valid. A new result is stored in the
		/// cell only when the root record is bound, so unbound records recalculate on every read.
		/// </summary>
		private static CalculatedCellValue GetCalculatedCellValue(object[] cells, int index, IImplField field, IRecord record)
		{
			var cache = cells[index] as CalculatedCellValue;
			if (cache?.Status.IsValid is true) {
				return cache;
			}

			var calculated = field.CalculateCell(record);
			if (record.GetRootRecord(true).IsBound()) {
				cells[index] = calculated;
			}

			return calculated;
		}

		/// <summary>
		/// Deleted target records are filtered out. An array whose targets are all deleted, and a
		/// single deleted id, both yield null.
		/// </summary>
		private static object? GetExistRecordIds(object? cell, IField field)
		{
			if (cell == null) {
				return null;
			}

			var linkTable = field.GetLinkTable();
			if (cell is RecordId[] ids) {
				var existIds = ids.Where(id => !linkTable.IsDeletedRecord(id)).ToArray();
				return (existIds.Length == 0) ? null : existIds;
			}

			if (cell is RecordId recordId) {
				return linkTable.IsDeletedRecord(recordId) ? null : cell;
			}

			return null;
		}

		private object? GetRecordIdsForAutoLink(object[] cells, IField field, IRecord record)
		{
			// Reads the source field through GetCell, so a source that is itself a link or a
			// calculation resolves first.
			var sourceValue = GetCell(cells, field.LinkInfo.SourceFieldId, record);
			if (sourceValue == null) {
				return null;
			}

			var resultRecordIds = LinkManager.GetRecordIdsForLink(field.LinkInfo.LinkTableId, field.LinkInfo.LinkFieldId, sourceValue, true);
			if (resultRecordIds.Length == 0) {
				return null;
			}

			// A single-value field takes only the first matching record.
			return field.IsMultiValue ? resultRecordIds : resultRecordIds[0];
		}

		internal void SetCell(object[] cells, FieldId fieldId, object? value)
		{
			// Out-of-range field ids are ignored silently, as in GetCell.
			var index = fieldId.FieldIndex - _indexOffset;
			if (index < 0 || index >= cells.Length) {
				return;
			}

			cells[index] = value!;
		}

		public override string ToString()
		{
			return new { Id, Name, f = FieldIds.Length, c = ChildIds.Length }.ToString();
		}
	}
}
