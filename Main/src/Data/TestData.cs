/*
 * Seeds a database with sample data. It creates value lists, a table whose cells are drawn from
 * those lists, three small sub-tables, and a main table with child and grandchild bands that link
 * into the sub-tables, then switches CTI on. Each table is built in memory, then added and
 * committed in a transaction opened from an edit lock; all value lists go in one batch.
 * CreateFields picks each column's type from its position, and CreateValue derives repeatable cell
 * values from the row and column numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DataStructure;
using DataStructure.EditLock;
using DataFormat = DataStructure.DataFormat;
using Main.Cti;
using UiSupporting;

namespace Main.Data
{
	class TestData
	{
		public static readonly string MainTableName = "テストテーブル";

		public static void CreateTestData(MainContainer main)
		{
			var db = main.Db;
			// Order matters: the list table looks up lists that must already be committed, and the
			// main table links to the sub-tables created just before it.
			CreateValueLists(db);
			CreateValueListTable(db, "値リスト");
			var subTable = CreateSubTable(db);
			var subTableA = CreateSubTable(db, "<A>");
			var subTableB = CreateSubTable(db, "<B>");
			CreateMainTable(db, subTable, subTableA);
			main.CtiManager.SetSetting(new CtiSettingData
			{
				UseCti = true,
			});
		}

		private static void CreateValueLists(IDatabase db)
		{
			// .Result blocks until the edit lock is granted, and its LockNo ties the transaction
			// to that lock.
			LockResult lockResult = db.EditLockAsync(ValueListId.Empty).Result;
			var transaction = db.CreateTransaction(lockResult.LockNo);
			AddValueList(transaction, "性別", "男性", "女性");
			AddValueList(transaction, "血液型", "A型", "B型", "AB型", "O型");
			AddValueList(transaction, "割引", -100, -500, -1000);

			AddValueList(transaction, "消費税率", 0.05, 0.08, 0.10);

			AddValueList(transaction, "電話番号", "0120123123", "09012345678");
			Commit(transaction);
		}
		/// <summary>
		/// The switch uses the static type T. Int arrays are converted to double and stored as
		/// Number, double arrays are stored as Number, and string arrays are stored as ShortText;
		/// any other type throws ArgumentOutOfRangeException.
		/// </summary>
		private static void AddValueList<T>(ITransaction transaction, string name, params T[] values)
		{
			var data = new ValueListData
			{
				Name = name,
			};
			switch(Type.GetTypeCode(typeof(T)))
			{
				case TypeCode.Int32:
					// OfType<int> keeps every element of an int array, so {-100, -500, -1000}
					// becomes {-100.0, -500.0, -1000.0}.
					data.Values = values.OfType<int>().Select(i => (double)i).ToArray(); // double型に変換
					data.DataType = DataType.Number;
					break;
				case TypeCode.Double:
					data.Values = values;
					data.DataType = DataType.Number;
					break;
				case TypeCode.String:
					data.Values = values;
					data.DataType = DataType.ShortText;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			transaction.AddingValueList(data);
		}

		private static void CreateValueListTable(IDatabase db, string tableName)
		{
			ITable table = db.CreateTable();
			table.Name = tableName;
			IBand root = table.GetRootBand();
			List<IField> fields = new List<IField>() {};
			{
				var field = table.CreateField();
				field.Name = "文字列";
				field.DataType = DataType.ShortText;
				// Index 0 takes the first list of this data type that GetValueLists returns, or
				// ValueListId.Empty when there is none.
				field.ValueListId = FindValueListId(db, field.DataType, 0);
				fields.Add(field);

			}
			{
				var field = table.CreateField();
				field.Name = "文字列(複)";
				field.DataType = DataType.ShortText;
				field.IsMultiValue = true;
				// Index 1 gives the multi-value field the second list of its type, if one exists.
				field.ValueListId = FindValueListId(db, field.DataType, 1);
				fields.Add(field);
			}
			{
				var field = table.CreateField();
				field.Name = "数値";
				field.DataType = DataType.Number;
				field.ValueListId = FindValueListId(db, field.DataType, 0);
				fields.Add(field);
			}
			{
				var field = table.CreateField();
				field.Name = "数値(複)";
				field.DataType = DataType.Number;
				field.IsMultiValue = true;
				field.ValueListId = FindValueListId(db, field.DataType, 1);
				fields.Add(field);
			}
			{
				var field = table.CreateField();
				field.Name = "電話番号";
				field.DataType = DataType.ShortText;
				field.DataFormat = DataFormat.Tel;
				// Phone fields find their list by name rather than by position, so both share the
				// same list.
				field.ValueListId = FindValueListId(db, "電話番号");
				fields.Add(field);
			}
			{
				var field = table.CreateField();
				field.Name = "電話番号(複)";
				field.DataType = DataType.ShortText;
				field.DataFormat = DataFormat.Tel;
				field.IsMultiValue = true;
				field.ValueListId = FindValueListId(db, "電話番号");
				fields.Add(field);
			}

			root.SetFields(fields);
			table.Schema.CaptionFieldId = fields[0].Id;

			// Record i takes entry i of each field's list, so a field whose list has only two
			// entries gets null in records 2 to 4.
			for (int i = 0; i < 5; i++)
			{
				var record = table.CreateRecord();
				foreach (var field in fields)
				{
					var value = GetValueListElement(db, field, i);
					record.SetCell(field.Id, value);
				}
				table.AddRecord(record);
			}
			AddTable(db, table);
		}
		/// <summary>
		/// For a single-value field this returns entry index. For a multi-value field it returns a
		/// new array running from index to the end, e.g. index 1 of a four-entry list gives entries
		/// 1 to 3. An index past the end returns null.
		/// </summary>
		private static object GetValueListElement(IDatabase db, IField field, int index)
		{
			using(db.BeginAccessLock())
			{
				var values = db.GetValueList(field.ValueListId).Data.Values;
				if(index >= values.Length) return null;
				if(field.IsMultiValue)
				{
					// The new array gets the list array's own element type, so a double list stays
					// double[] and a string list stays string[].
					var result = Array.CreateInstance(values.GetType().GetElementType(), values.Length - index);
					Array.Copy(values, index, result, 0, result.Length);
					return result;
				}
				return values.GetValue(index);
			}
		}
		private static ValueListId FindValueListId(IDatabase db, DataType dataType, int index)
		{
			using(db.BeginAccessLock())
			{
				var lists = db.GetValueLists(dataType);
				// An index past the end yields ValueListId.Empty instead of throwing.
				return index < lists.Length ? lists[index].Id : ValueListId.Empty;
			}
		}
		private static ValueListId FindValueListId(IDatabase db, string name)
		{
			using(db.BeginAccessLock())
			{
				var valueList = db.FindValueList(name);
				return valueList == null ? ValueListId.Empty : valueList.Id;
			}
		}
		/// <summary>
		/// Builds a three-column table of recordCount rows. Random is seeded with 0, so every run
		/// gets the same row numbers.
		/// </summary>
		private static void CreateSimpleMainTable(IDatabase db, int recordCount)
		{
			// トランザクション
			LockResult lockResult = db.EditLockAsync(TableId.Empty).Result;
			var transaction = db.CreateTransaction(lockResult.LockNo);
			var table = db.CreateTable();
			var schema = table.Schema;
			table.Name = MainTableName;
			var root = table.GetRootBand();

			var fields = CreateFields(3, table, "列", isChild: true);
		
			root.SetFields(fields);
			schema.CaptionFieldId = fields[0].Id;
		
			Random rand = new Random(0);
			using(db.BeginAccessLock())
			{
				for (int row = 0; row < recordCount; row++)
				{
					var record = table.CreateRecord();
					// rand.Next() is non-negative and serves as the row number passed to
					// CreateValue.
					SetCellValues(record, rand.Next(), "データ");
					table.AddRecord(record);
				}
			}
			CommitTable(transaction, table);
		}
		/// <summary>
		/// The root band and bands A, X and B each get 11 columns; A and B hang under the root, and
		/// X hangs under A. Each of the 5 root records gets 3 A records, each A record gets 2 X
		/// records, and each root record gets 1 B record.
		/// </summary>
		public static void CreateMainTable(IDatabase db, ITable tableLinkTable, ITable autoLinkTable)
		{
			// トランザクション
			LockResult lockResult = db.EditLockAsync(TableId.Empty).Result;
			var transaction = db.CreateTransaction(lockResult.LockNo);
			var table = db.CreateTable();
			var schema = table.Schema;
			table.Name = MainTableName;
			// Collects the deferred LinkInfo setups that CreateFields registers for AutoLink
			// columns.
			var linkActions = new List<Action>{};

			var root = table.GetRootBand();
			var fields = CreateFields(11, table, "列", tableLinkTable, autoLinkTable, linkActions);
			root.SetFields(fields);
			schema.CaptionFieldId = fields[0].Id;

			// 子テーブルAを作成
			var childA = table.CreateBand();
			childA.Name = "子テーブルA";
			schema.AddBand(childA);
			var childAFields = CreateFields(11, table, "子列A", isChild: true);
			childA.SetFields(childAFields);
			root.AddChild(childA);

			// 孫テーブルXを作成
			var grandChildX = table.CreateBand();
			grandChildX.Name = "孫テーブルX";
			schema.AddBand(grandChildX);
			var grandChildXFields = CreateFields(11, table, "孫列X", isChild: true);
			grandChildX.SetFields(grandChildXFields);
			childA.AddChild(grandChildX);

			// 子テーブルBを作成
			var childB = table.CreateBand();
			childB.Name = "子テーブルB";
			schema.AddBand(childB);
			var childBFields = CreateFields(11, table, "子列B", isChild: true);
			childB.SetFields(childBFields);
			root.AddChild(childB);
			// Deferred AutoLink setups run here, after every band is added and before any record
			// is created.
			linkActions.ForEach(x => x());
			using(db.BeginAccessLock())
			{
				for (int i = 0; i < 5; i++)
				{
					var record = table.CreateRecord();
					// Only root rows pass tableLinkTable. Child bands were built without link
					// tables, so they have no link columns.
					SetCellValues(record, i, "データ", tableLinkTable);
					// 子テーブルAを作成
					var childTableA = record.GetChildTable(childA.Id);
					for(int iA=0; iA<3; iA++)
					{
						var recordA = childA.CreateRecord();
						childTableA.AddRecord(recordA, true);
						SetCellValues(recordA, iA, "Aデータ");
						// 孫テーブルXを作成
						var childTableXx = recordA.GetChildTable(grandChildX.Id);
						for(int iX=0; iX < 2; iX++)
						{
							var recordX = grandChildX.CreateRecord();
							childTableXx.AddRecord(recordX, true);
							SetCellValues(recordX, iX, "Xデータ");
						}
					}
					// 子テーブルBを作成
					var childTableB = record.GetChildTable(childB.Id);
					for(int iB=0; iB<1; iB++)
					{
						var recordB = childB.CreateRecord();
						childTableB.AddRecord(recordB, true);
						SetCellValues(recordB, iB, "Bデータ");
					}
					table.AddRecord(record);
				}
			}
			CommitTable(transaction, table);
		}
		/// <summary>
		/// Each call takes its own edit lock and transaction, so every table is committed on its
		/// own.
		/// </summary>
		private static void AddTable(IDatabase db, ITable table)
		{
			// トランザクション
			LockResult lockResult = db.EditLockAsync(TableId.Empty).Result;
			var transaction = db.CreateTransaction(lockResult.LockNo);
			CommitTable(transaction, table);
		}
		private static void CommitTable(ITransaction transaction, ITable table)
		{
			transaction.AddingTable(table);
			Commit(transaction);
		}
		private static void Commit(ITransaction transaction)
		{
			// On a check error the message is shown and App.RunExit is called, and the transaction
			// is never committed.
			var result = EditingResult.CheckTransaction(transaction);
			if(result.IsError)
			{
				MessageBox.Show("エラー：" + result.GetMessage(), "テストデータ");
				App.RunExit(App.ExitTestDataError);
				return;
			}
			transaction.Commit();
		}

		/// <summary>
		/// Creates a table named with the suffix and commits it. It then returns the table found by
		/// name in the database, not the in-memory one built here.
		/// </summary>
		private static ITable CreateSubTable(IDatabase db, string suffix = "", int recordCount = 5)
		{
			var tableName = "サブテーブル" + suffix;
			var table = db.CreateTable();
			table.Name = tableName;
			var root = table.GetRootBand();
			// With 6 fields and no link tables, only columns 0 to 5 apply: text, multi text, date,
			// multi date-time, number and multi number.
			var fields = CreateFields(6, table, "列" + suffix);
			root.SetFields(fields);
			table.Schema.CaptionFieldId = fields[0].Id;

			var val = "サブ" + suffix;
			for (int i = 0; i < recordCount; i++)
			{
				var record = table.CreateRecord();
				SetCellValues(record, i, val);
				table.AddRecord(record);
			}
			AddTable(db, table);
			using(db.BeginAccessLock())
			{
				return db.FindTable(tableName);
			}
		}
		/// <summary>
		/// The column type comes from the index: 0 text, 1 multi text, 2 date (unique unless
		/// isChild), 3 multi date-time, 4 number, 5 multi number, 6 table link, 7 multi table link,
		/// 8 auto link, 9 phone (unique unless isChild), 10 long text. Columns 6 to 8 stay plain
		/// text without their table.
		/// </summary>
		private static IField[] CreateFields(int fieldCount, ITable table, string fieldName, ITable tableLinkTable = null, ITable autoLinkTable = null, List<Action> actionList = null, bool isChild = false)
		{
			bool useLink = tableLinkTable != null;
			bool useAuto = autoLinkTable != null;
			IField[] fields = new IField[fieldCount];
			for(int i = 0; i < fieldCount; i++)
			{
				var field = table.CreateField();
				string helpText = "";
				field.IsMultiValue = false;
				field.DataType = DataType.ShortText;
				switch(i)
				{
					case 1:
						field.IsMultiValue = true;
						helpText = "-Multi";
						break;
					case 2:
						field.DataType = DataType.DateTime;
						field.DataFormat = DataFormat.Date;
						if(!isChild) {
							field.IsUniq = true;
						}
						helpText = "-Date";
						break;
					case 3:
						field.DataType = DataType.DateTime;
						field.DataFormat = DataFormat.DateTime;
						field.IsMultiValue = true;
						helpText = "-DateMulti";
						break;
					case 4:
						field.DataType = DataType.Number;
						helpText = "-Num";
						break;
					case 5:
						field.DataType = DataType.Number;
						field.IsMultiValue = true;
						helpText = "-NumMulti";
						break;
					case 6:
						if(useLink)
						{
							field.DataType = DataType.TableLink;
							field.LinkInfo = new LinkFieldInfo()
							{
								IsAutoLink = false,
								LinkTableId = tableLinkTable.Id,
							};
							helpText = "-Link";
						}
						break;
					case 7:
						if(useLink)
						{
							field.DataType = DataType.TableLink;
							field.LinkInfo = new LinkFieldInfo()
							{
								IsAutoLink = false,
								LinkTableId = tableLinkTable.Id,
							};
							field.IsMultiValue = true;
							helpText = "-LinkMulti";
						}
						break;
					case 8:
						if(useAuto)
						{
							field.DataType = DataType.AutoLink;
							// actionList must be non-null whenever autoLinkTable is given. Later,
							// the lambda uses the date column fields[2] as the source and the link
							// table's third root field, or FieldId.Empty if it has fewer than
							// three.
							actionList.Add(() =>
							{
								var linkFieldIds = autoLinkTable.GetRootFieldIds();
								field.LinkInfo = new LinkFieldInfo()
								{
									IsAutoLink = true,
									SourceFieldId = fields[2].Id,
									LinkTableId = autoLinkTable.Id,
									LinkFieldId = linkFieldIds.Length > 2 ? linkFieldIds[2] : FieldId.Empty,
								};
							});
							helpText = "-Auto";
						}
						break;
					case 9:
						if(!isChild) {
							field.IsUniq = true;
						}
						field.DataFormat = DataFormat.Tel;
						helpText = "-Tel";
						break;
					case 10:
						field.DataType = DataType.LongText;
						helpText = "-LongText";
						break;
				}
				// The name suffix matters later: CreateValue checks for "Tel" and "Long", e.g.
				// index 9 under "列" gives "列10-Tel".
				field.Name = string.Format("{0}{1}{2}", fieldName, i + 1, helpText);
				fields[i] = field;
			}
			return fields;
		}

		private static void SetCellValues(IRecord record, int i, string data, ITable tableLinkTable = null)
		{
			// A fixed base date keeps every generated date repeatable.
			var now = new DateTime(2000, 1, 1);
			var band = record.Band;
			var ids = band.FieldIds;
			int count = ids.Length;
			for(int j = 0; j < count; j++)
			{
				var id = ids[j];
				var field = band.GetField(id);
				var val = CreateValue(field, data, now, i, j, tableLinkTable);
				// A null value, e.g. for an AutoLink column, leaves the cell unset.
				if(val != null)
				{
					record.SetCell(id, val);
				}
			}
		}
		private static object CreateValue(IField field, string data, DateTime baseDay, int row, int col, ITable subTable)
		{
			var cellType = field.GetCellType();
			if(cellType == typeof(string))
			{
				if(field.Name.Contains("Tel"))
				{
					// Phone numbers are "090" plus a two-digit column and a six-digit row, e.g.
					// column 9, row 3 gives "09009000003".
					string val = string.Format("090{0:D2}{1:D6}", col, row);
					return field.IsMultiValue ? new string[]{val} : (object)val;
				}
				if(field.Name.Contains("Long"))
				{
					string val = string.Format("<{0}.{1}>長～～～いテキスト", col, row);
					return field.IsMultiValue ? new string[]{val} : (object)val;
				}
				// E.g. row 2, column 1 as multi-value gives "2.1.1", "2.1.2", "2.1.3";
				// single-value with data "データ", row 2, column 0 gives "データ：2,0".
				return field.IsMultiValue ? new string[] {
						string.Format("{0}.{1}.1", row, col),
						string.Format("{0}.{1}.2", row, col),
						string.Format("{0}.{1}.3", row, col),
					} : (object)string.Format("{0}：{1},{2}", data, row, col);
			}
			if(cellType == typeof(DateTime))
			{
				if(field.IsMultiValue)
				{
					// The three dates are consecutive days starting r months after the base date.
					int r = row % 10000;
					return new DateTime[] {
						baseDay.AddMonths(r).AddDays(0),
						baseDay.AddMonths(r).AddDays(1),
						baseDay.AddMonths(r).AddDays(2),
					};
				}
				// A single date is the base date plus row % 1000000 days, e.g. row 3 gives three
				// days later.
				return baseDay.AddDays(row % 1000000);
			}
			if(cellType == typeof(double))
			{
				if(field.IsMultiValue)
				{
					return new double[] {
						row + 0.1,
						row + 0.2,
						row + 0.3,
					};
				}
				return (double)row;
			}
			// Only TableLink columns get record ids; any other RecordId column returns null and is
			// skipped.
			if(cellType == typeof(RecordId))
			{
				if(field.DataType == DataType.TableLink)
				{
					var list = subTable.GetAllRecordIdList();
					if(field.IsMultiValue)
					{
						// Returns the ids from position row onward, e.g. row 2 of 5 records gives
						// the last three; a row at or past the count gives an empty array.
						return list.Skip(Math.Min(row, list.Count)).ToArray();
					}
					else
					{
						// The index is floor(sqrt(row)), capped at the last record, so rows 0 to 4
						// map to 0, 1, 1, 1, 2. subTable must hold at least one record.
						int i = (int)Math.Sqrt(row);
						return i < list.Count ? list[i] : list[list.Count-1];
					}
				}
				return null;
			}
			// Any other cell type throws NotSupportedException.
			throw new NotSupportedException();
		}
	}
}
