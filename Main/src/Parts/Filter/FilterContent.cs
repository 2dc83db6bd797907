/*
 * Plain filter settings for saving and restoring: a root group of conditions, each condition
 * holding table and field numbers, an operator and its raw values. Stored numbers become live
 * tables, bands, fields and records only through an IdCreator. CreateFilterCondition turns one
 * condition into a FilterCondition for its field's data type, using FilterContentParam to shift
 * dates when the filter is relative.
 */
using System;
using System.Linq;
using DataStructure;
using DataStructure.Filter;
using DataStructure.Util;
using JetBrains.Annotations;
using UtilitiesLib.Basic;

namespace Main.Parts.Filter {
	public class FilterContent {
		public bool IsPaneVisible { get; set; }
		public bool IsFilterOpened { get; set; }
		public int BaseDateSerial { get; set; } // 0のときは相対日付ではない
		/// <summary>
		/// Only serials above zero make the filter relative; a negative serial counts as not
		/// relative too.
		/// </summary>
		public bool IsRelativeDate { get { return BaseDateSerial > 0; } }
		public ConditionGroupContent Root { get; set; }

		[NotNull]
		public static FilterContent CreateRoot([NotNull] params ConditionContent[] conditions) {
			return new FilterContent {
				IsPaneVisible = true,
				IsFilterOpened = true,
				BaseDateSerial = 0,
				Root = new ConditionGroupContent {
					GroupType = GroupType.Root,
					Conditions = conditions
				},
			};
		}
	}

	/// <summary>
	/// One group in the condition tree; its numeric members are stored numbers that the Get methods
	/// resolve through an IdCreator against a table.
	/// </summary>
	public class ConditionGroupContent {
		public GroupType GroupType { get; set; }
		public int Band { get; set; }
		public int TargetTable { get; set; }
		public int FieldIdForLink { get; set; }
		public int RefField { get; set; }
		public bool IsAutoMatchMode { get; set; }
		public FilterMatchMode? MatchMode { get; set; }
		public bool IncludeNoRecord { get; set; }
		public ConditionContent[] Conditions { get; set; }
		public ConditionGroupContent[] Childlen { get; set; }

		public IBand GetBand([NotNull] ITable table, [NotNull] IdCreator idCreator) {
			var bandId = idCreator.GetBandId(table, Band);
			return table.Schema.GetBand(bandId);
		}

		public ITable GetTargetTable([NotNull] IdCreator idCreator) {
			var tableId = idCreator.GetTableId(TargetTable);
			return idCreator.Db.GetTable(tableId);
		}

		public IField GetFieldForLink([NotNull] ITable table, [NotNull] IdCreator idCreator) {
			var fieldId = idCreator.GetFieldId(table, FieldIdForLink);
			return table.GetField(fieldId);
		}

		public IField GetRefField([NotNull] ITable table, [NotNull] IdCreator idCreator) {
			var fieldId = idCreator.GetFieldId(table, RefField);
			return table.GetField(fieldId);
		}
	}

	public class ConditionContent {
		public int Table { get; set; }
		public int Field { get; set; }
		public FilterOperator Operator { get; set; }
		public bool AcceptingNull { get; set; }

		public string Text { get; set; }
		public string TextSub { get; set; }
		public long DateTimeTicks { get; set; }
		public long DateTimeTicksSub { get; set; }
		public string[] ComboStrings { get; set; }
		public double?[] ComboDoubles { get; set; }
		public int[] Records { get; set; }

		[NotNull]
		public static ConditionContent Create(TableId tableId, FieldId fieldId, FilterOperator filterOperator) {
			return new ConditionContent {
				Table = tableId.Value,
				Field = fieldId.Value,
				Operator = filterOperator,
			};
		}

		public ITable GetTable([NotNull] IdCreator idCreator) {
			var tableId = idCreator.GetTableId(Table);
			return idCreator.Db.GetTable(tableId);
		}

		[CanBeNull]
		public IField GetField([NotNull] IdCreator idCreator) {
			var table = GetTable(idCreator);
			// The field id comes from the stored table number, not from the table object just
			// fetched.
			var fieldId = idCreator.GetFieldId(Table, Field);
			return table.GetField(fieldId);
		}

		public long GetDateTimeTicks([NotNull] FilterContentParam param) {
			return param.GetTicks(DateTimeTicks);
		}
		public long GetDateTimeTicksSub([NotNull] FilterContentParam param) {
			return param.GetTicks(DateTimeTicksSub);
		}
		[NotNull]
		public RecordId[] GetRecordIds([NotNull] IdCreator idCreator) {
			if (Records == null)
				return RecordId.EmptyArray;
			var field = GetField(idCreator);
			if (field == null)
				return RecordId.EmptyArray;
			int linkTable = field.LinkInfo.LinkTableId.Value;
			return Records.Select(index => idCreator.GetRecordId(linkTable, index)).ToArray();
		}

		/// <summary>
		/// The filter condition this content stands for on <paramref name="field"/>, or null when
		/// it has no value to filter by (an empty text box, a number that can't be read, a date
		/// not set).
		/// </summary>
		[CanBeNull]
		public FilterCondition CreateFilterCondition([NotNull] IField field, [NotNull] FilterContentParam param) {
			var dataType = field.GetActualDataType();
			switch (dataType) {
			case DataType.ShortText:
			case DataType.LongText:
				// Chosen combo strings win over the typed text when both are set.
				if (ComboStrings != null && ComboStrings.Length > 0)
					return FilterCondition.CreateMultiText(field.Id, Operator, AcceptingNull, ComboStrings);
				if (string.IsNullOrEmpty(Text))
					return null;
				return FilterCondition.CreateText(field.Id, dataType, Operator, AcceptingNull, Text);
			case DataType.Number:
				// A null among the chosen numbers is dropped from the list and turned into
				// accepting null; for example {1, null, 3} becomes values {1, 3} with null
				// accepted.
				if (ComboDoubles != null && ComboDoubles.Length > 0)
					return FilterCondition.CreateMultiDouble(field.Id, Operator, AcceptingNull || ComboDoubles.Contains(null),
						ComboDoubles.Where(d => d.HasValue).Select(d => d.Value).ToArray());
				if (!DataUtility.Convert(Text, out double number))
					return null;
				// A non-range operator needs only the first number; a range needs both to parse,
				// otherwise no condition is made.
				if (Operator != FilterOperator.Range)
					return FilterCondition.CreateNumber(field.Id, Operator, AcceptingNull, number);
				if (!DataUtility.Convert(TextSub, out double numberSub))
					return null;
				return FilterCondition.CreateNumberRange(field.Id, AcceptingNull, number, numberSub);
			case DataType.DateTime:
				// Shifted ticks of zero or below yield no condition; negative stored ticks pass
				// through GetTicks unshifted, so they always land here.
				var ticks = GetDateTimeTicks(param);
				if (ticks <= 0)
					return null;
				// Fields formatted as Date are marked date-only; every other format is passed as
				// not date-only.
				var isDateOnly = field.DataFormat == DataFormat.Date;
				if (Operator != FilterOperator.Range)
					return FilterCondition.CreateDateTime(field.Id, Operator, AcceptingNull, new DateTime(ticks), isDateOnly);
				var ticksSub = GetDateTimeTicksSub(param);
				if (ticksSub <= 0)
					return null;
				return FilterCondition.CreateDateTimeRange(field.Id, AcceptingNull, new DateTime(ticks), new DateTime(ticksSub), isDateOnly);
			case DataType.TableLink:
			case DataType.AutoLink:
				var recordIds = GetRecordIds(param.IdCreator);
				// An empty record list still yields a condition when AcceptingNull is set.
				if (recordIds.Length == 0 && !AcceptingNull)
					return null;
				return FilterCondition.CreateMultiLink(field.Id, dataType, Operator, AcceptingNull, recordIds);
			default:
				return null;
			}
		}
	}
}
