/*
 * Keeps per-field default filter operators and aggregate types in two dictionaries keyed by table
 * and field. The constructor builds both dictionaries from stored entries while holding the
 * database access lock. The Set and Get methods read and overwrite entries using live field
 * objects. GetContent turns the dictionaries back into Table/Field/value entries for storing. A
 * field whose table is missing or deleted is ignored on set and gives null on get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Filter;
using DataStructure.Keys;
using DataStructure.Util;
using Main.Data;
using Main.LayoutKeeping;

namespace Main.Parts
{
	/// <summary>
	/// <see cref="TableLayoutFallbackContent.DefaultSetting" />の中身
	/// </summary>
	public class DefaultSettingContent
	{
		/// <summary>
		/// 新規レコード画面の絞り込み条件初期値
		/// </summary>
		public FilterOperatorContent[]? FilterOperators { get; set; }

		/// <summary>
		/// 集計欄の集計方法初期値
		/// </summary>
		public AggregateTypeContent[]? AggregateTypes { get; set; }
	}

	public class FilterOperatorContent
	{
		public int Table { get; set; }
		public int Field { get; set; }
		public FilterOperator Operator { get; set; }
	}

	public class AggregateTypeContent
	{
		public int Table { get; set; }
		public int Field { get; set; }
		public AggregateType Type { get; set; }
	}

	public class DefaultSettingKeeper
	{
		/// <summary>
		/// Both dictionaries start empty when the content or its array is null, so later lookups
		/// and writes need no null checks.
		/// </summary>
		private readonly Dictionary<TableIdAndFieldId, FilterOperator> _filterOperatorDic;
		private readonly Dictionary<TableIdAndFieldId, AggregateType> _aggregateTypeDic;

		public DefaultSettingKeeper(MainContainer mainContainer, DefaultSettingContent? content)
		{
			var idCreator = new IdCreator(mainContainer.Db);

			// The constructor passes each entry's Table and Field to IdCreator as a table index
			// and a field index, and this helper turns them into table and field ids.
			TableIdAndFieldId CreateKey(int tableIndex, int fieldIndex)
			{
				var tableId = idCreator.GetTableId(tableIndex);
				var fieldId = idCreator.GetFieldId(tableIndex, fieldIndex);
				return new TableIdAndFieldId(tableId, fieldId);
			}

			// IdCreator reads the database, so both dictionaries are built under the access lock.
			// ToDictionary throws ArgumentException if two entries produce the same key.
			using (mainContainer.Db.BeginAccessLock())
			{
				_filterOperatorDic = content?.FilterOperators?.ToDictionary(c => CreateKey(c.Table, c.Field), c => c.Operator)
					?? new Dictionary<TableIdAndFieldId, FilterOperator>();
				_aggregateTypeDic = content?.AggregateTypes?.ToDictionary(c => CreateKey(c.Table, c.Field), c => c.Type)
					?? new Dictionary<TableIdAndFieldId, AggregateType>();
			}
		}

		/// <summary>
		/// Builds new arrays on each call, in dictionary enumeration order, and fills Table and
		/// Field from the key's TableId.Value and FieldId.Value.
		/// </summary>
		public DefaultSettingContent GetContent()
		{
			return new()
			{
				FilterOperators = _filterOperatorDic.Select(GetFilterOperatorContent).ToArray(),
				AggregateTypes = _aggregateTypeDic.Select(GetAggregateTypeContent).ToArray()
			};
		}

		private static FilterOperatorContent GetFilterOperatorContent(KeyValuePair<TableIdAndFieldId, FilterOperator> pair)
		{
			return new()
			{
				Table = pair.Key.TableId.Value,
				Field = pair.Key.FieldId.Value,
				Operator = pair.Value
			};
		}

		private static AggregateTypeContent GetAggregateTypeContent(KeyValuePair<TableIdAndFieldId, AggregateType> pair)
		{
			return new()
			{
				Table = pair.Key.TableId.Value,
				Field = pair.Key.FieldId.Value,
				Type = pair.Value
			};
		}

		/// <summary>
		/// A later call for the same field overwrites the earlier value. A field without a live
		/// table is ignored without any error.
		/// </summary>
		public void SetFilterOperator(IField field, FilterOperator op)
		{
			var table = GetTable(field);
			if (table == null) return;

			var key = new TableIdAndFieldId(table, field);
			_filterOperatorDic[key] = op;
		}

		/// <summary>
		/// Returns null both when the field's table is unavailable and when no default was set, so
		/// callers can't tell these cases apart.
		/// </summary>
		public FilterOperator? GetFilterOperator(IField field)
		{
			var table = GetTable(field);
			if (table == null) return null;

			var key = new TableIdAndFieldId(table, field);
			if (_filterOperatorDic.TryGetValue(key, out FilterOperator op))
			{
				return op;
			}

			return null;
		}

		public void SetAggregateType(IField field, AggregateType type)
		{
			var table = GetTable(field);
			if (table == null) return;

			var key = new TableIdAndFieldId(table, field);
			_aggregateTypeDic[key] = type;
		}

		public AggregateType? GetAggregateType(IField field)
		{
			var table = GetTable(field);
			if (table == null) return null;

			var key = new TableIdAndFieldId(table, field);
			if (_aggregateTypeDic.TryGetValue(key, out AggregateType op))
			{
				return op;
			}

			return null;
		}

		/// <summary>
		/// A null field, a field with no table, or a deleted table all give null. Every Set and Get
		/// method returns early on that null.
		/// </summary>
		private static ITable? GetTable(IField? field)
		{
			if (field == null) return null;
			var table = field.GetTable();
			if (table == null || table.IsDeleted) return null;
			return table;
		}
	}
}
