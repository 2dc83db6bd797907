/*
 * Holds the items of one history entry and answers questions about each item for display and
 * counting. An item stores its transaction kind and up to three payloads: a table with optional
 * records, a value list, and a setting. GetEditType and IsRecordEdit classify an item by kind.
 * GetTargetCount estimates how many objects the item touches. The ToString overrides build compact
 * text such as [UpdatingRecord(T3'A'Rs:2), DeletingValueList(V4'')].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure.Serialization;

namespace DataStructure.History
{
	public class DbHistoryDetailContent
	{
		public DbHistoryDetailItemContent[] Items { get; set; }

		/// <summary>
		/// 各要素の memorySignificance が存在する場合は設定されている
		/// </summary>
		public long[] ItemAges { get; set; }

		/// <summary>
		/// Items are joined with commas inside brackets; a null Items array prints (null) instead.
		/// </summary>
		public override string ToString()
		{
			if (this.Items == null) {
				return "(null)";
			}

			var itemTexts = this.Items.Select(item => item.ToString());
			var text = string.Join(", ", itemTexts);
			return $"[{text}]";
		}
	}

	public class DbHistoryDetailItemContent
	{
		public TransactionSerializer.Kind Kind { get; set; }

		/// <summary>
		/// DisplayName gives these short property names readable labels.
		/// </summary>
		[System.ComponentModel.DisplayName("Table")]
		public TableContent T { get; set; }

		[System.ComponentModel.DisplayName("ValueList")]
		public ValueListContent V { get; set; }

		[System.ComponentModel.DisplayName("Setting")]
		public DbSettingContent S { get; set; }

		public void SetTable(int tableId, string tableName = null, AutoNumber.AutoNumberProvidedContent.AutoNumberDataAndField[] autoNumber = null, TableHeaderContent addTableContent = null, TableIdSchemaContent schemaContent = null, int[] recordIds = null, string[] recordNames = null)
		{
			this.T = new TableContent {
				Id = tableId,
				Name = tableName,
				A = autoNumber,
				Add = addTableContent,
				Sc = schemaContent,
				Records = recordIds,
				RNames = recordNames,
			};
		}

		public void SetValueList(int valueListId, string valueListName = null, DataType? dataType = null)
		{
			this.V = new ValueListContent {
				Id = valueListId,
				Name = valueListName,
				DataType = dataType,
			};
		}

		/// <summary>
		/// 変更のあった項目個数を取得（一般的には１。レコードは複数する可能性あり）
		/// </summary>
		public int GetTargetCount()
		{
			// A table counts its records, or 1 when Records is null. Example: a table with Records
			// [5, 7] plus a setting gives 3, while an empty Records array adds 0.
			int num = 0;
			if (this.T != null) {
				num += this.T.Records?.Length ?? 1;
			}
			if (this.V != null) {
				num += 1;
			}
			if (this.S != null) {
				num += 1;
			}

			return num;
		}

		public EditType GetEditType()
		{
			// A setting with a non-empty name counts as a change whatever the Kind; otherwise the
			// kind decides, and any kind not listed throws.
			if (!string.IsNullOrEmpty(this.S?.Name)) {
				return EditType.Change;
			}

			switch (this.Kind) {
				case TransactionSerializer.Kind.Eof:
					return EditType.None;
				case TransactionSerializer.Kind.AssignedAddingTable:
				case TransactionSerializer.Kind.AddingTable:
				case TransactionSerializer.Kind.AddingTable_Record:
				case TransactionSerializer.Kind.AssignedAddingValueList:
				case TransactionSerializer.Kind.AddingValueList:
				case TransactionSerializer.Kind.AssignedAddingRecord:
				case TransactionSerializer.Kind.AddingRecord:
					return EditType.Add;

				case TransactionSerializer.Kind.ChangingTableInfo:
				case TransactionSerializer.Kind.ChangingValueList:
				case TransactionSerializer.Kind.UpdatingSchema:
				case TransactionSerializer.Kind.UpdatingRecord:
				case TransactionSerializer.Kind.AutoNumberInfo:
				case TransactionSerializer.Kind.UpdatingRecordOrder:
					return EditType.Change;

				case TransactionSerializer.Kind.DeletingTable:
				case TransactionSerializer.Kind.DeletingValueList:
				case TransactionSerializer.Kind.DeletingRecords:
					return EditType.Delete;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public bool IsTableDeleted()
		{
			if (this.Kind == TransactionSerializer.Kind.DeletingTable) {
				return true;
			}
			return false;
		}

		public bool IsValueListDeleted()
		{
			if (this.Kind == TransactionSerializer.Kind.DeletingValueList) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// True only for kinds that add, update or delete records, including adding a table
		/// together with its records.
		/// </summary>
		public bool IsRecordEdit()
		{
			switch (this.Kind) {
				case TransactionSerializer.Kind.AddingTable_Record:
				case TransactionSerializer.Kind.AssignedAddingRecord:
				case TransactionSerializer.Kind.AddingRecord:
				case TransactionSerializer.Kind.UpdatingRecord:
				case TransactionSerializer.Kind.DeletingRecords:
					return true;
				default:
					return false;
			}
		}

		public override string ToString()
		{
			var texts = new List<string>();
			// Eof items contribute no kind text. The table and value list parts are wrapped in
			// parentheses only when they produce text, and a setting name is joined on with a plus
			// sign.
			if (this.Kind != TransactionSerializer.Kind.Eof) {
				var rowText = $"{this.T}{this.V}";
				texts.Add(this.Kind.ToString() + (rowText.Length > 0 ? "(" + rowText + ")" : null));
			}

			var settingText = $"{this.S}";
			if (!string.IsNullOrEmpty(settingText)) {
				texts.Add(settingText);
			}

			return string.Join("+", texts);
		}

		public class TableContent
		{
			public int Id { get; set; }

			public string Name { get; set; }

			[System.ComponentModel.DisplayName("AutoNumber")]
			public AutoNumber.AutoNumberProvidedContent.AutoNumberDataAndField[] A { get; set; }

			[System.ComponentModel.DisplayName("AddTable")]
			public TableHeaderContent Add { get; set; }

			[System.ComponentModel.DisplayName("Schema")]
			public TableIdSchemaContent Sc { get; set; }

			/// <summary>
			/// SetTable leaves RAges unset; when RNames is filled it shares indexes with Records.
			/// </summary>
			public int[] Records { get; set; }
			[System.ComponentModel.DisplayName("RecordAges")]
			public long[] RAges { get; set; }
			[System.ComponentModel.DisplayName("RecordNames")]
			public string[] RNames { get; set; }

			/// <summary>
			/// True when the item carries either a full table header or a schema update.
			/// </summary>
			public bool HasSchema()
			{
				return (this.Add != null || this.Sc != null);
			}

			public override string ToString()
			{
				return $"T{this.Id}'{this.Name}'{this.GetRecordString()}";
			}

			private string GetRecordString()
			{
				// Null gives no suffix, an empty array gives R:empty, one record gives its id such
				// as R5, and more give only a count such as Rs:3.
				if (this.Records == null) {
					return null;
				}

				switch (this.Records.Length) {
					case 0:
						return "R:empty";
					case 1:
						return $"R{this.Records[0]}";
					default:
						return $"Rs:{this.Records.Length}";
				}
			}

			/// <summary>
			/// The Conditional attribute drops calls to this method from builds where DEBUG is not
			/// defined.
			/// </summary>
			[System.Diagnostics.Conditional("DEBUG")]
			public void Verify()
			{
			}
		}

		public class ValueListContent
		{
			public int Id { get; set; }

			public string Name { get; set; }

			public DataType? DataType { get; set; }

			public override string ToString()
			{
				return $"V{this.Id}'{this.Name}'";
			}
		}

		public class DbSettingContent
		{
			public string Name { get; set; }

			public WebApiCommon.Db.DbSettingSubContent Sub { get; set; }

			public override string ToString()
			{
				return this.Name;
			}
		}
	}
}
