/*
 * SimpleChildTable is the ordered list of records of one child band under a parent record. Adding
 * or inserting a record sets its Parent to this table before it joins the list. Conversion and
 * binary reading create records from the current band and attach them before filling them in.
 * RewriteBand moves the table and its records to a new schema's band.
 */
using System.Collections;
using System.Collections.Generic;
using DataStructure.Conversion;
using DataStructure.Impl;
using DataStructure.Serialization;
using DataStructure.Util;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;

namespace DataStructure.Impl.Simple
{
	internal class SimpleChildTable : IChildTable, DataStructure.Util.IDuplicatable
	{
		private IBand _band;
		public IBand Band => _band;
		public IRecord Parent { get; internal set; }
		private readonly List<SimpleRecord> _recordList = new List<SimpleRecord>();

		private SimpleChildTable(SimpleChildTable other, SimpleRecord parent)
		{
			_band = other._band;
			Parent = parent;
			_recordList = DataUtility.DuplicateList(other._recordList, this);
		}

		internal SimpleChildTable(IBand band, SimpleRecord parent)
		{
			_band = band;
			Parent = parent;
		}

		public object Duplicate(object? context)
		{
			// The context must be the parent record of the copy; the records are duplicated with
			// this table as their context.
			return new SimpleChildTable(this, (SimpleRecord)context!);
		}

		public int GetRecordCount()
		{
			return _recordList.Count;
		}

		public IRecord GetRecord(int index)
		{
			return _recordList[index];
		}

		public IEnumerator<IRecord> GetEnumerator()
		{
			return _recordList.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void AddRecord(IRecord record, bool setInitialValues)
		{
			var simpleRecord = (SimpleRecord)record;
			AddRecordInternal(simpleRecord, setInitialValues);
		}

		private void AddRecordInternal(SimpleRecord record, bool setInitialValues)
		{
			// The parent is set before initial values are applied, so those values can see where
			// the record sits.
			record.Parent = this;
			_recordList.Add(record);
			if (setInitialValues) {
				record.SetInitialValues();
			}
		}

		/// <summary>
		/// Unlike AddRecord, this never applies initial values.
		/// </summary>
		public void InsertRecord(int index, IRecord record)
		{
			var simpleRecord = (SimpleRecord)record;
			simpleRecord.Parent = this;
			_recordList.Insert(index, simpleRecord);
		}

		/// <summary>
		/// The removed record keeps its Parent reference.
		/// </summary>
		public void RemoveRecord(int index)
		{
			_recordList.RemoveAt(index);
		}

		public void Clear()
		{
			_recordList.Clear();
		}

		internal void RewriteBand(ISchema schema)
		{
			// If the new schema has no band with this id, the old band is kept, but the records
			// are still rewritten.
			var newBand = schema.GetBand(_band.Id);
			if (newBand != null) {
				_band = newBand;
			}

			foreach (var record in _recordList) {
				record.RewriteBand(schema);
			}
		}

		internal void ConvertFrom(SimpleChildTable oldChildTable, ConverterManager converterManager)
		{
			foreach (var oldRecord in oldChildTable._recordList) {
				// Each old record becomes a new record of this table's band, attached before
				// conversion so it has a parent while its values are converted.
				var copiedRecord = new SimpleRecord((SimpleBand)_band);
				AddRecordInternal(copiedRecord, false);
				copiedRecord.ConvertFrom(oldRecord, converterManager);
			}
		}

		internal void WriteRecords(BinaryEncoder encoder, BandId bandId, RecordSerializingContext recordContext)
		{
			// The count is written first; ReadRecords relies on this layout.
			encoder.WriteInt(_recordList.Count);
			foreach (var record in _recordList) {
				record.WriteData(encoder, recordContext);
			}
		}

		public void ReadRecords(BinaryEncoder encoder, SimpleBand band, RecordSerializingContext recordContext)
		{
			// A negative count fails validation instead of being used as a loop bound.
			var count = encoder.ReadInt(c => c >= 0);
			for (var i = 0; i < count; i++) {
				var record = new SimpleRecord(band);
				AddRecordInternal(record, false);
				record.ReadData(encoder, recordContext);
			}
		}

		public override string ToString()
		{
			return new { n = GetRecordCount(), Band }.ToString();
		}
	}
}
