/*
 * Serializes one root record, with its child tables, into short-named properties plus a Base64
 * string B holding the cell data, and restores it as a new record of a given table. The binary
 * stream repeats the same layout for each record. First comes, for each non-calculated field with
 * a non-null cell, its field index followed by the typed value. Then, for each non-empty child
 * table, come the -2 marker, the child band id, a record count and each child record in the same
 * layout, and the -1 terminator closes the record. ReadData walks the same layout, and
 * RecordSerializingContext installs converters on the BinaryEncoder so that RecordId cells are
 * written as ints.
 */
#nullable enable
using System;
using System.IO;
using DataStructure.Keys;
using DataStructure.Impl;
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class RootRecordContent
	{
		/// <summary>
		/// The markers are negative because ReadData treats any index of 0 or more as a field
		/// index.
		/// </summary>
		private const int MarkRecordTerminator = -1;
		private const int MarkStartChildTable = -2;

		/// <summary>
		/// Tableを取得／設定します。
		/// </summary>
		public int T { get; set; }

		/// <summary>
		/// Ageを取得／設定します。
		/// </summary>
		public long A { get; set; }

		/// <summary>
		/// Idを取得／設定します。
		/// </summary>
		public int I { get; set; }

		/// <summary>
		/// 削除済みかどうかを取得／設定します。
		/// </summary>
		public bool D { get; set; }

		/// <summary>
		/// 配列を取得／設定します。
		/// </summary>
		public string? B { get; set; }

		/// <summary>
		/// EditUserContent を取得／設定します。
		/// </summary>
		public EditUserContent? U { get; set; }

		/// <summary>
		/// RootRecordContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public RootRecordContent()
		{ }

		/// <summary>
		/// RootRecordContentクラスの新しいインスタンスを初期化します。
		/// RootRecordContentが使用する各プロパティは、引数で渡されたTableId、IRootRecordとIDatabaseの値で初期化されます。
		/// </summary>
		/// <param name="tableId">値を格納するTableIdを指定してください。</param>
		/// <param name="rootRecord">値を格納するIRootRecordを指定してください。</param>
		/// <param name="db">値を格納するIDatabaseを指定してください。</param>
		public RootRecordContent(TableId tableId, IRootRecord rootRecord, IDatabase db)
		{
			T = tableId.Value;
			A = rootRecord.Age;
			I = rootRecord.Id.Value;
			D = rootRecord.IsDeleted;
			U = rootRecord.Editor?.GetContent();
			// Base64 lets the binary cell data be carried in a string property.
			B = Convert.ToBase64String(GetCellData(rootRecord, db));
		}

		/// <summary>
		/// TableIdを返します。
		/// Tableが以前存在していた場合は、無効なTableIdを返します。
		/// </summary>
		/// <param name="db">対象のIDatabaseを指定してください。</param>
		public TableId GetTableId(IDatabase db)
		{
			return TableId.Get(db, T);
		}

		public TableIdAndRecordId GetTableIdAndRecordId(IDatabase db)
		{
			TableId tableId = TableId.Get(db, T);
			RecordId recordId = RecordId.Get(T, I);
			return new TableIdAndRecordId(tableId, recordId);
		}

		internal IImplTable GetImplTable(IDatabase db)
		{
			TableId tableId = TableId.Get(db, T);
			// The result is null when the table in db is not an IImplTable.
			return db.GetTable(tableId) as IImplTable;
		}

		private static byte[] GetCellData(IRootRecord rootRecord, IDatabase db)
		{
			using MemoryStream stream = new MemoryStream();
			BinaryEncoder encoder = new BinaryEncoder(stream);
			RecordSerializingContext recordContext = new RecordSerializingContext(encoder, db);
			// The converters are installed before any cell is written, so RecordId cells go
			// through RecordIdToInt.
			recordContext.SetConverter(encoder);

			WriteData(rootRecord, encoder, recordContext);
			stream.Close();
			// MemoryStream.ToArray still returns the contents after Close.
			return stream.ToArray();
		}

		private static void WriteData(IRecord record, BinaryEncoder encoder, RecordSerializingContext recordContext)
		{
			foreach (IField field in record.Band.GetFields())
			{
				if (field.IsCalculated())
				{
					// Calculated cells are not stored at all, so reading never sets them.
					continue;
				}
				recordContext.SetCurrentField(field);
				object cell = record.GetCell(field.Id, rawMode: true);
				// Null cells are omitted, and on reading, such a cell is simply not set.
				if (cell != null)
				{
					encoder.WriteInt(field.Id.FieldIndex);
					encoder.WriteTypeAndObject(cell);
				}
			}

			foreach (BandId childId in record.Band.ChildIds)
			{
				IChildTable childTable = record.GetChildTable(childId);
				// An empty child table writes nothing, not even a zero count.
				if (childTable != null && childTable.GetRecordCount() != 0)
				{
					// mark start
					encoder.WriteInt(MarkStartChildTable);
					encoder.WriteInt(childId.Value);
					WriteRecords(childTable, encoder, childId, recordContext);
				}
			}

			// mark end
			encoder.WriteInt(MarkRecordTerminator);
		}

		private static void WriteRecords(IChildTable childTable, BinaryEncoder encoder, BandId bandId, RecordSerializingContext recordContext)
		{
			// Example: one child record with a value in field 1 under child band 2 produces -2, 2,
			// then this count 1, then 1, the value, and -1.
			encoder.WriteInt(childTable.GetRecordCount());
			foreach (IRecord record in childTable.GetRecords())
			{
				WriteData(record, encoder, recordContext);
			}
		}

		internal IImplRootRecord GetRootRecord(IImplTable implTable, Func<long, bool>? hasEditorValueFunc)
		{
			SerializingException.Check(implTable != null, "GetRootRecord: implTable が null");

			if (D)
			{
				// Deleted records are not rebuilt, and the caller gets null.
				return null;
			}

			IImplRootRecord rootRecord = implTable.NewRecord();
			// The record id is built from the target table's id, not from the stored T.
			var id = RecordId.Get(implTable.Id.Value, I);

			rootRecord.SetId(id);
			rootRecord.SetAge(A);
			// Without a predicate the editor is always restored; otherwise it is restored only
			// when the predicate accepts this record's Age.
			if (hasEditorValueFunc == null || hasEditorValueFunc.Invoke(A))
			{
				rootRecord.SetEditor(EditUser.GetEditUser(U));
			}
			SetCellData(rootRecord, Convert.FromBase64String(B));

			return rootRecord;
		}

		private static void SetCellData(IRecord rootRecord, byte[] bytes)
		{
			using MemoryStream stream = new MemoryStream(bytes);
			BinaryEncoder encoder = new BinaryEncoder(stream);
			RecordSerializingContext recordContext = new RecordSerializingContext(encoder, rootRecord.GetDatabase());
			recordContext.SetConverter(encoder);

			ReadData(rootRecord, encoder, recordContext);
		}

		private static void ReadData(IRecord record, BinaryEncoder encoder, RecordSerializingContext recordContext)
		{
			int index;
			while ((index = encoder.ReadInt()) != MarkRecordTerminator) // mark end
			{
				if (index >= 0)
				{
					// The stored index is mapped back to a FieldId through the record, and that
					// field must exist in the record's band.
					FieldId fieldId = record.GetFieldId(index);
					SerializingException.Check(record.Band.GetField(fieldId) != null,
						$"fieldが見つからない：{fieldId}");
					object cell = encoder.ReadTypeAndObject();
					record.SetCell(fieldId, cell);
				}
				else if (index == MarkStartChildTable) // mark start
				{
					// The child band number must be non-negative, as checked by the predicate
					// passed to ReadInt.
					int childBandIndex = encoder.ReadInt(i => i >= 0);
					BandId childBandId = record.GetBandId(childBandIndex);
					IChildTable childTable = record.GetChildTable(childBandId);
					SerializingException.Check(childTable != null,
						$"子 table が存在しない：{childBandId}");
					IBand childBand = childTable.Band;
					ReadRecords(childTable, encoder, childBand, recordContext);
				}
				else
				{
					// Any negative value other than -1 and -2 is rejected.
					throw new SerializingException($"不正な field index：{index}");
				}
			}
		}

		private static void ReadRecords(IChildTable childTable, BinaryEncoder encoder, IBand childBand, RecordSerializingContext recordContext)
		{
			int count = encoder.ReadInt(c => c >= 0);
			for (int i = 0; i < count; i++)
			{
				IRecord record = childBand.CreateRecord();
				// Each new child record is added to the table before its own cells and
				// grandchildren are read.
				childTable.AddRecord(record, false);
				ReadData(record, encoder, recordContext);
			}
		}
	}

	class RecordSerializingContext
	{
		private readonly IDatabase _db;
		private IField _currentField;
		public BinaryEncoder Encoder { get; }
		/// <summary>
		/// デバッグ専用。
		/// </summary>
		public int Layer { get; set; } = 0;
		/// <summary>
		/// デバッグ専用。
		/// </summary>
		public bool NewLine { get; set; } = false;

		public RecordSerializingContext(BinaryEncoder encoder, IDatabase db)
		{
			Encoder = encoder;
			_db = db;
		}

		public void SetConverter(BinaryEncoder encoder)
		{
			encoder.SetObjectToIntConverter(RecordIdToInt, RecordIdFromInt);
			encoder.SetTypeToIdConverter(TypeToId, IdToType);
		}

		private static int RecordIdToInt(object obj, Type type)
		{
			return ((RecordId)obj).Value;
		}

		private object RecordIdFromInt(int index, Type type)
		{
			// An int of 0 restores RecordId.Empty rather than a record numbered 0.
			if (index == 0)
			{
				return RecordId.Empty;
			}
			return new RecordId(index);
		}

		private static byte TypeToId(Type type)
		{
			// RecordId is the only type with a type id, always 0, and IdToType accepts only 0
			// back.
			SerializingException.Check(type == typeof(RecordId), "[TypeToId] 現在 RecordId しかサポートしていない。");
			return 0;
		}

		private static Type IdToType(byte id)
		{
			SerializingException.Check(id == 0, "[IdToType] 未対応のid: " + id);
			return typeof(RecordId);
		}

		private TableId GetLinkTableId()
		{
			return _currentField.LinkInfo.LinkTableId;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void SetCurrentField(IField field)
		{
			_currentField = field;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void EndRootHead()
		{
			NewLine = false;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void EndRootBody()
		{
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void StartCell()
		{
			NewLine = true;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void StartChild()
		{
			Layer += 1;
			NewLine = true;
			NewLine = false;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void EndChild()
		{
			Layer -= 1;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private void DumpTag(int layer, string tag)
		{
			string nl = layer > 0 ? "\n" : "";
			string indent = string.Join("  ", new string[layer + 1]);
			string line = nl + indent + tag;
		}
	}
}
