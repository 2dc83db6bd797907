/*
 * Fills auto-number cells. PrepareTable or PrepareRecord walks a table's records with one
 * traverser per auto-number field. Each cell that CellValueDefines marks as an auto-number value
 * becomes a target, and values already present in unique fields are noted. Provide then draws a
 * value for each target, in collection order, from the counters in an AutoNumberContentHolder,
 * writes it into the record, and skips values already taken. PutBack writes the collected original
 * cells back. Targets and noted values pile up across Prepare calls and are never cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure.Impl;
using DataStructure.Keys;
using DataStructure.Util;

namespace DataStructure.AutoNumber
{
	internal class AutoNumberProvider
	{
		private readonly IImplDatabase _db;

		private readonly Dictionary<ITable, List<RecordCellTraverser>> _recordCellTraverserDic =
			new Dictionary<ITable, List<RecordCellTraverser>>();

		private readonly List<Target> _targetList = new List<Target>();

		private readonly Dictionary<TableAndFieldId, HashSet<object>> _uniqDicForNewRecords =
			new Dictionary<TableAndFieldId, HashSet<object>>();

		public AutoNumberProvider(IImplDatabase db)
		=> _db = db;

		public void PrepareTable(ITable table)
		{
			List<RecordCellTraverser> list = GetTraverserList( table );
			foreach(IRootRecord rootRecord in table)
			{
				list.ForEach( traverser => traverser.TraverseData( rootRecord
					, (record, field, cell) => AddTargetIfNeed( table, record, field, cell ) ) );
			}
		}

		public void PrepareRecord(TableId tableId, IRootRecord rootRecord)
		{
			ITable table = _db.GetTable( tableId );
			GetTraverserList( table ).ForEach( traverser =>
				traverser.TraverseData( rootRecord
					, (record, field, cell) => AddTargetIfNeed( table, record, field, cell ) ) );
		}

		public bool HasTarget()
		=> _targetList.Any();

		public AutoNumberContentHolder Provide(AutoNumberContentHolder autoNumberHolder, bool isReal)
		{
			// With nothing to fill, the holder comes back exactly as passed, even if it is null.
			if( !HasTarget() )
				return autoNumberHolder;

			if(autoNumberHolder == null)
			{
				// Null arguments make the new holder start from the database's current counters.
				autoNumberHolder =
					new AutoNumberContentHolder( null, null, _db );
			}

			// isReal decides whether the now getter receives the database or null. It is only
			// passed on to GetFormat.
			var nowGetter = new SingleNowGetter( isReal ? _db : null );
			var formatValueSetDic = new Dictionary<TableAndFieldId, HashSet<string>>();
			foreach(Target target in _targetList)
			{
				IField field = target.Field;
				ITable table = field.GetTable();
				AutoNumberProvidedContent.AutoNumberData data
					= autoNumberHolder.GetOrCreateData( table, field.Id );
				IRecord record = target.Record;
				var hasUniqValues = field.IsUniq;
				// Only tables with an id have a stored unique index; new tables rely on the values
				// noted during Prepare.
				UniqDictionary uniqDic = (hasUniqValues && !table.Id.IsEmpty) ? GetUniqDic( table, field ) : null;
				HashSet<object> uniqDicForNewRecord = hasUniqValues ? GetUniqDicForNewRecord( table, field ) : null;
				switch( target.Field.DataType )
				{
				case DataType.ShortText:
				{
					HashSet<string> valueSet = null;
					// valueSet lasts for this Provide call only. It catches repeats among the
					// strings issued here, which happen when a reset restarts a counter at
					// InitValue, such as formats alternating A, B, A.
					if(hasUniqValues)
					{
						var key = new TableAndFieldId( table, field.Id );
						if(!formatValueSetDic.TryGetValue( key, out valueSet ))
							formatValueSetDic[key] = valueSet = new HashSet<string>();
					}
					var value = NextString( data, field, uniqDic, uniqDicForNewRecord, valueSet, record, nowGetter );
					record.SetCell( field.Id, value );
				}
				break;
				case DataType.Number:
				{
					var value = NextDouble( data, field, uniqDic, uniqDicForNewRecord );
					record.SetCell( field.Id, value );
				}
				break;
				// Only short text and number fields can be auto-numbered; any other type throws.
				default:
					throw new ArgumentOutOfRangeException();
				}
			}
			return autoNumberHolder;
		}

		private static string NextString(
			AutoNumberProvidedContent.AutoNumberData data
			, IField field, UniqDictionary uniqDic
			, HashSet<object> uniqDicForNewRecord
			, HashSet<string> valueSet, IRecord record, INowGetter nowGetter)
		{
			var format = field.AutoNumber.GetFormat( record, false, nowGetter );
			string value;
			// Keeps drawing until the value is in neither unique set. valueSet.Add runs only after
			// both of those checks pass, and a false result, meaning the value was already issued,
			// forces another draw. Each rejected draw still advances the counter.
			do
			{
				value = data.NextString( field, format );
			} while((uniqDic?.ContainsKey( value ) == true)
					|| (uniqDicForNewRecord?.Contains( value ) == true)
					|| !(valueSet?.Add( value ) ?? true) );
			return value;
		}

		private static double NextDouble(
			AutoNumberProvidedContent.AutoNumberData data
			, IField field, UniqDictionary uniqDic
			, HashSet<object> uniqDicForNewRecord)
		{
			double value;
			do
			{
				value = data.NextDouble( field );
			} while((uniqDic?.ContainsKey( value ) == true)
					|| (uniqDicForNewRecord?.Contains( value ) == true) );
			return value;
		}

		private static UniqDictionary GetUniqDic(ITable table, IField field)
		=> table.GetUniqManager().GetUniqDictionary( field.Id );

		/// <summary>
		/// Restores each target cell to the value captured at collection, undoing what Provide
		/// wrote. The holder's counters stay advanced.
		/// </summary>
		public void PutBack()
		{
			foreach(Target target in _targetList)
				target.Record.SetCell( target.Field.Id, target.Cell );
		}

		private void AddTargetIfNeed(ITable table, IRecord record, IField field, object cell)
		{
			if( !field.IsAutoNumber )
				return;
			switch( field.DataType )
			{
			case DataType.ShortText:
				// An auto-number cell value makes the cell a target. A real value in a unique
				// field is remembered, so generated values avoid it.
				if(CellValueDefines.IsAutoNumberStringValue( cell ))
					AddTarge( record, field, cell );
				else if(field.IsUniq)
					AddUniqValue( table, field, cell );
				break;
			case DataType.Number:
				if(CellValueDefines.IsAutoNumberDoubleValue( cell ))
					AddTarge( record, field, cell );
				else if(field.IsUniq)
					AddUniqValue( table, field, cell );
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
		}

		private void AddTarge(IRecord record, IField field, object cell)
		{
			var target = new Target
			{
				Record = record,
				Field  = field,
				Cell   = cell,
			};
			_targetList.Add( target );
		}

		private void AddUniqValue(ITable table, IField field, object cell)
		{
			var key = new TableAndFieldId( table, field.Id );
			if(!_uniqDicForNewRecords.TryGetValue( key, out HashSet<object> set ))
				_uniqDicForNewRecords[key] = set = new HashSet<object>();
			set.Add( cell );
		}

		private HashSet<object> GetUniqDicForNewRecord(ITable table, IField field)
		{
			var key = new TableAndFieldId( table, field.Id );
			_uniqDicForNewRecords.TryGetValue( key, out HashSet<object> ret );
			return ret;
		}

		private List<RecordCellTraverser> GetTraverserList(ITable table)
		{
			// Traversers are built from the schema on first use and reused for later calls with
			// the same table.
			if(!_recordCellTraverserDic.TryGetValue( table, out List<RecordCellTraverser> list ))
			{
				_recordCellTraverserDic[table] = list = new List<RecordCellTraverser>();
				table.Schema.ProcessFields( field => AddTraverserIfNeed( list, field ) );
			}
			return list;
		}

		private static void AddTraverserIfNeed(List<RecordCellTraverser> list, IField field)
		{
			if( !field.IsAutoNumber )
				return;
			var traverser = new RecordCellTraverser( field );
			list.Add( traverser );
		}

		private class Target
		{
			public IRecord Record{get;set;}
			public IField Field{get;set;}
			public object Cell { get; set; }
		}
	}
}
