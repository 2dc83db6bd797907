/*
 * Writes database changes as a sequence of blocks and replays them into a transaction. Each block
 * is one kind byte, an Int32 length and a payload, JSON from SerializeContent for all but auto
 * number info. A lone zero kind byte (Eof), or the end of the stream, ends the sequence. The
 * constructor makes an instance either a writer or a reader: write methods need the writer, while
 * ReadTransaction and Copy's source need the reader. On reading, each block is decoded, shown to
 * the optional read actions, built into objects, shown to the optional deserialized actions and
 * then applied to the transaction.
 */
using CommonData;
using DataStructure.AutoNumber;
using DataStructure.Impl;
using DataStructure.Keys;
using DataStructure.RecordOrdering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UtilitiesLib.Basic;
using static DataStructure.AutoNumber.AutoNumberProvidedContent;

namespace DataStructure.Serialization
{
	/// <summary>トランザクションシリアライズを行う。</summary>
	public class TransactionSerializer
	{
		/// <summary>
		/// _db resolves ids and content in both directions. The writing constructor sets only
		/// _writer and the reading one only _reader, so the other stays null.
		/// </summary>
		private readonly IDatabase _db;
		private readonly BinaryWriter _writer;
		private readonly BinaryReader _reader;
		private readonly TransactionSerializerReadActions _readActions;
		private readonly TransactionDeserializedActions _deserializedActions;

		/// <summary>
		/// Passed unchanged to every GetRootRecord call while reading.
		/// </summary>
		public Func<long, bool> HasEditorValueFunc { get; set; }

		/// <summary>
		/// Only AssignedAddingTable needs the implementation interface; any other database fails
		/// there with SerializingException.
		/// </summary>
		private IImplDatabase GetImplDb()
		{
			var realDb = _db as IImplDatabase;
			SerializingException.Check(realDb != null, "IImplDatabase ではない：" + _db);
			return realDb;
		}

		#region インスタンス作成

		/// <summary>書き込み用</summary>
		public TransactionSerializer(IDatabase db, BinaryWriter writer)
		{
			_db = db;
			_writer = writer;
		}

		/// <summary>読み込み用</summary>
		public TransactionSerializer(IDatabase db, BinaryReader reader,
			TransactionSerializerReadActions readActions = null,
			TransactionDeserializedActions deserializedActions = null)//ReadTransactionで使われている
		{
			// Both action sets are optional; with neither, blocks go straight from decoding to the
			// transaction.
			_db = db;
			_reader = reader;
			_readActions = readActions;
			_deserializedActions = deserializedActions;
		}
		#endregion

		#region 書き込み

		/// <summary>自動番号データを書き込む</summary>
		public void WriteAutoNumberInfo(byte[] autoNumberBytes)
		{
			// Wraps already encoded auto number bytes as one block without JSON encoding.
			WriteData(Kind.AutoNumberInfo, autoNumberBytes);
		}

		/// <summary>テーブルを書き込む。</summary>
		public void WriteTable(Kind kind, ITable table, AutoNumberContentHolder autoNumberContentHolder)
		{
			//テーブルヘッダ書き込み
			var bytes = SerializeContent(new TableHeaderContent(table, autoNumberContentHolder));
			// The header uses the caller's kind, and only AssignedAddingTable makes the reader
			// remember the table for the AddingTable_Record blocks that follow.
			WriteData(kind, bytes);
			//レコード情報
			var tableId = table.Id;
			// One AddingTable_Record block per record, written right after the header, because the
			// reader attaches each one to the most recently added table.
			foreach (var record in table)
			{
				bytes = SerializeContent(new RootRecordContent(tableId, record, _db));
				WriteData(Kind.AddingTable_Record, bytes);
			}
		}

		/// <summary>テーブル削除書き込み</summary>
		public void WriteDeletingTable(IList<TableId> tableIdList)
		{
			// Null or empty lists write no block, here and in WriteDeletingValueList and
			// WriteDeletingRecordIdList.
			if (tableIdList != null && tableIdList.Count > 0)
			{
				var bytes = SerializeContent(new TableIdsContent(tableIdList, _db));
				WriteData(Kind.DeletingTable, bytes);
			}
		}
		/// <summary>テーブルメタ情報更新</summary>
		public void WriteChangingTableInfo(TableInfo tableInfo)
		{
			var bytes = SerializeContent(new TableInfoContent(tableInfo));
			WriteData(Kind.ChangingTableInfo, bytes);
		}

		/// <summary>指定付きリスト値リスト追加</summary>
		public void WriteAssignedAddingValueList(ValueListId valueListId, ValueListData valueListData)
		{
			var bytes = SerializeContent(new ValueListContent(valueListId, valueListData));
			WriteData(Kind.AssignedAddingValueList, bytes);
		}

		/// <summary>指定なしリスト値リスト追加</summary>
		public void WriteAddingValueList(ValueListData valueListData)
		{
			// Written with ValueListId.Empty; ReadTransactionInternal accepts AddingValueList
			// blocks but does nothing with them.
			var bytes = SerializeContent(new ValueListContent(ValueListId.Empty, valueListData));
			WriteData(Kind.AddingValueList, bytes);
		}
		/// <summary>リスト値リスト削除</summary>
		public void WriteDeletingValueList(IList<ValueListId> valueListIdList)
		{
			if (valueListIdList != null && valueListIdList.Count > 0)
			{
				var bytes = SerializeContent(new ValueListIdsContent(valueListIdList));
				WriteData(Kind.DeletingValueList, bytes);
			}
		}
		/// <summary>リスト値リスト変更</summary>
		public void WriteChangingValueList(ValueListId valueListId, ValueListData valueListData)
		{
			var bytes = SerializeContent(new ValueListContent(valueListId, valueListData));
			WriteData(Kind.ChangingValueList, bytes);
		}

		/// <summary>スキーマ更新</summary>
		public void WriteUpdatingSchema(ISchema schema)
		{
			// A schema that is not an IImplSchema reaches TableIdSchemaContent as null.
			var bytes = SerializeContent(new TableIdSchemaContent(schema as IImplSchema));
			WriteData(Kind.UpdatingSchema, bytes);
		}

		/// <summary>レコード挿入・更新</summary>
		public void WriteRecord(Kind kind, TableId tableId, IRootRecord record)
		{
			var bytes = SerializeContent(new RootRecordContent(tableId, record, _db));
			WriteData(kind, bytes);
		}
		/// <summary>レコード削除</summary>
		public void WriteDeletingRecordIdList(IList<TableIdAndRecordId> tableIdAndRecordIdList)
		{
			if (tableIdAndRecordIdList != null && tableIdAndRecordIdList.Count > 0)
			{
				var bytes = SerializeContent(new RecordIdsContent(tableIdAndRecordIdList, _db));
				WriteData(Kind.DeletingRecords, bytes);
			}
		}

		/// <summary>レコード順序更新</summary>
		public void WriteRecordOrder(RecordOrderInfo info)
		{
			var bytes = SerializeContent(new RecordOrderContent(info));
			WriteData(Kind.UpdatingRecordOrder, bytes);
		}

		/// <summary>終了</summary>
		public void WriteEnd()
		{
			// Eof is a kind byte alone, with no length, because the reader stops before it reads a
			// size.
			WriteKind(Kind.Eof);
		}

		[Conditional("DEBUG")]
		private void VerifyWrite()
		{
		}
		#endregion

		#region 読み込み

		/// <summary>トランザクションを読み込む</summary>
		public void ReadTransaction(ITransaction transaction, SharedContext context)
		{
			IImplTable addingTable = null;//テーブル型指定付きのテーブル追加時だけ使える
			AutoNumberProvidedContent autoNumber = null;//通常DBトランザクションでは現状自動番号情報が出力されないが、将来出力することに備えて
			// Once a read action throws TransactionSkipException, skip stays true for the rest of
			// the stream. Later blocks are still dispatched, AddingTable_Record no longer needs a
			// table, and the auto number info is not registered.
			bool skip = false;
			while (true)
			{
				// A kind byte of 0 or the end of the stream ends the loop. A stream that ends
				// between a kind byte and its size or payload fails instead, in ReadInt32 or in
				// the length check.
				var kind = ReadKind();
				if (kind == Kind.Eof) break;
				var size = _reader.ReadInt32();
				SerializingException.Check(size >= 0, "不正なサイズ：" + size);
				// A zero-length block has no payload, so it is dropped without reaching
				// ReadTransactionInternal.
				if (size == 0) continue;
				var bytes = _reader.ReadBytes(size);//サイズチェックしつつbyte配列が返ってくる
				SerializingException.Check(bytes.Length == size, string.Format("{0}バイト読めない：{1}", size, bytes.Length));
				try
				{
					// The skip exception is thrown right after a read action, so the rest of that
					// block's handling, and any change it would make to the transaction, is left
					// out.
					ReadTransactionInternal(transaction, context, kind, bytes, skip, ref addingTable, ref autoNumber);
				}
				catch (TransactionSkipException)
				{
					skip = true;
				}
			}
			// Runs after all blocks, so auto number data from the AutoNumberInfo block and from
			// every table header ends up in one registration.
			if (autoNumber != null && !skip)
			{
				var autoNumberBytes = autoNumber.GetBytes();
				//自動番号情報を登録
				transaction.GetImplTransaction().SetAutoNumberInfo(autoNumberBytes);
			}
		}

		/// <summary>トランザクション処理（１トランザクション用のすべてのバイト読み終わっている）</summary>
		private void ReadTransactionInternal(ITransaction transaction, SharedContext context, Kind kind, byte[] bytes, bool skip, ref IImplTable addingTable, ref AutoNumberProvidedContent autoNumber)
		{
			// Each case decodes its content type, shows it to the read actions, builds the
			// objects, shows them to the deserialized actions and only then changes the
			// transaction. An unknown kind byte ends in SerializingException.
			switch (kind)
			{
				case Kind.AutoNumberInfo:
					{
						var aut = AutoNumberProvidedContent.Get(bytes);

						_readActions?.InvokeAutoNumberInfo(kind, aut);
						// Assigned only if the read action did not skip, so skipped info is never
						// registered. A later block of this kind replaces earlier info, including
						// data merged from table headers.
						autoNumber = aut;
						break;
					}
				case Kind.AssignedAddingTable:
					{
						var content = DeserializeContent<TableHeaderContent>(kind, bytes);
						
						_readActions?.InvokeAssignedAddingTable(kind, content);
						content.SetContext(context);
						var table = content.GetTable(GetImplDb());

						_deserializedActions?.ActionTable.Invoke(kind, table);

						transaction.AssignedAddingTable(table);
						// Remembered for the AddingTable_Record blocks that follow; a later
						// AssignedAddingTable replaces it.
						addingTable = table;
						if (content.AutoNumberData?.Length > 0)
						{
							// With no AutoNumberInfo block before it, merging starts from the
							// database's common auto number. Each entry is keyed by the new
							// table's id and the field resolved in that table.
							if (autoNumber == null) autoNumber = _db.GetDbCommon().GetAutoNumber();
							foreach (var aut in content.AutoNumberData)
							{
								autoNumber.SetData(table.Id, aut.GetFieldId(table), aut.Data);
							}
						}

						break;
					}
				case Kind.AddingTable_Record:
					{
						// The check is waived once skipping has begun, since the table header may
						// have been skipped before addingTable was set.
						SerializingException.Check(skip || addingTable != null, "対象の addingTable がない。");
						var content = DeserializeContent<RootRecordContent>(kind, bytes);
						
						_readActions?.InvokeAddingTable_Record(kind, content);
						var row = content.GetRootRecord(addingTable, HasEditorValueFunc);
						// A null record drops the block with no deserialized action and no change;
						// the same holds for AssignedAddingRecord and UpdatingRecord.
						if (row == null) break;

						_deserializedActions?.ActionRecord.Invoke(kind, addingTable, row);

						// Records go into the new table object itself, not through the
						// transaction.
						addingTable.AssignDeserializedRecord(row);
						break;
					}
				case Kind.DeletingTable:
					{
						var content = DeserializeContent<TableIdsContent>(kind, bytes);
						
						_readActions?.InvokeDeletingTable(kind, content);
						// Each id becomes its own DeletingTable call, in stored order.
						foreach (var tableId in content.GetTableIds(_db))
						{
							transaction.DeletingTable(tableId);
						}

						break;
					}
				case Kind.ChangingTableInfo:
					{
						var content = DeserializeContent<TableInfoContent>(kind, bytes);

						_readActions?.InvokeChangingTableInfo(kind, content);
						var tableInfo = content.GetTableInfo(_db);

						transaction.ChangingTableInfo(tableInfo);
						break;
					}
				case Kind.AssignedAddingValueList:
					{
						var content = DeserializeContent<ValueListContent>(kind, bytes);
						
						_readActions?.InvokeAssignedAddingValueList(kind, content);
						var valueListId = content.GetValueListId(_db);
						var valueListData = content.GetData();

						_deserializedActions?.ActionValueList.Invoke(kind, valueListId, valueListData);

						transaction.AssignedAddingValueList(valueListId, valueListData);
						break;
					}

				case Kind.DeletingValueList:
					{
						var content = DeserializeContent<ValueListIdsContent>(kind, bytes);
						
						_readActions?.InvokeDeletingValueList(kind, content);
						foreach (var valueListId in content.GetValueListIds(_db))
						{
							transaction.DeletingValueList(valueListId);
						}

						break;
					}
				case Kind.ChangingValueList:
					{
						var content = DeserializeContent<ValueListContent>(kind, bytes);
						
						_readActions?.InvokeChangingValueList(kind, content);
						var valueListId = content.GetValueListId(_db);
						var valueListData = content.GetData();

						_deserializedActions?.ActionValueList.Invoke(kind, valueListId, valueListData);

						transaction.ChangingValueList(valueListId, valueListData);
						break;
					}
				case Kind.UpdatingSchema:
					{
						var content = DeserializeContent<TableIdSchemaContent>(kind, bytes);
						
						_readActions?.InvokeUpdatingSchema(kind, content);
						content.SetContext(context);
						var schema = content.GetSchema(_db);

						_deserializedActions?.ActionSchema.Invoke(kind, schema);

						transaction.UpdatingSchema(schema);
						break;
					}
				case Kind.AssignedAddingRecord:
					{
						var content = DeserializeContent<RootRecordContent>(kind, bytes);
						
						_readActions?.InvokeAssignedAddingRecord(kind, content);
						// The table comes from the content itself, unlike AddingTable_Record,
						// which uses addingTable.
						var table = content.GetImplTable(_db);
						var record = content.GetRootRecord(table, HasEditorValueFunc);
						if (record == null) break;

						_deserializedActions?.ActionRecord.Invoke(kind, table, record);

						transaction.AssignedAddingRecord(table.Id, record);
						break;
					}
				case Kind.UpdatingRecord:
					{
						var content = DeserializeContent<RootRecordContent>(kind, bytes);
						
						_readActions?.InvokeUpdatingRecord(kind, content);
						var table = content.GetImplTable(_db);
						var record = content.GetRootRecord(table, HasEditorValueFunc);
						if (record == null) break;

						_deserializedActions?.ActionRecord.Invoke(kind, table, record);

						transaction.UpdatingRecord(table.Id, record);

						break;
					}
				case Kind.DeletingRecords:
					{
						var content = DeserializeContent<RecordIdsContent>(kind, bytes);
						
						_readActions?.InvokeDeletingRecords(kind, content);
						foreach (var recordId in content.GetTableIdAndRecordIds(_db))
						{
							// Each id is deleted through its own one-element call, even when
							// several ids share a table.
							transaction.DeletingRecords(recordId.TableId, new[] { recordId.RecordId });
						}

						break;
					}
				case Kind.UpdatingRecordOrder:
					{
						var content = DeserializeContent<RecordOrderContent>(kind, bytes);
						
						_readActions?.InvokeUpdatingRecordOrder(kind, content);
						var info = content.GetInfo(_db);

						transaction.UpdatingRecordOrder(info.TableId, info.Ids);
						break;
					}
				// These kinds are read and dropped with no callbacks, so they are legal in a
				// stream but change nothing.
				case Kind.AddingTable:
				case Kind.AddingValueList:
				case Kind.AddingRecord:
					break;
				default:
					throw new SerializingException("Kind不正：" + kind);
			}
		}
		#endregion



		/// <summary>トランザクションをコピーする</summary>
		public static void Copy(TransactionSerializer srcSerializer, TransactionSerializer dstSerializer, Action<ConverterParam> converter)
		{
			// srcSerializer must have been made for reading and dstSerializer for writing. The
			// loop stops at Eof or end of stream and writes no Eof to the destination.
			var srcReader = srcSerializer._reader;
			while (true)
			{
				var kind = srcSerializer.ReadKind();
				if (kind == Kind.Eof) break;
				var size = srcReader.ReadInt32();
				SerializingException.Check(size >= 0, "不正なサイズ：" + size);
				// Zero-length blocks are not copied.
				if (size == 0) continue;
				var bytes = srcReader.ReadBytes(size);//サイズチェックしつつbyte配列が返ってくる
				SerializingException.Check(bytes.Length == size, string.Format("{0}バイト読めない：{1}", size, bytes.Length));
				var param = new ConverterParam() { Kind = kind, Bytes = bytes };
				// The converter sees every non-empty block in order and may replace both Kind and
				// Bytes before the block is written.
				converter(param);
				dstSerializer.WriteData(param.Kind, param.Bytes);
			}
		}


		#region SubClass
		/// <summary>メタ情報変換パラメータ（変更してはいけない値もある）</summary>
		public class ConverterParam
		{
			public Kind Kind { get; set; }
			public byte[] Bytes { get; set; }
		}

		#endregion

		#region プロトコル処理

		/// <summary>データをシリアライズする</summary>
		public static byte[] SerializeContent(object content)
		{
			return JsonUtility.Serialize(content);
		}

		/// <summary>データをデシリアライズする</summary>
		public static T DeserializeContent<T>(Kind kind, byte[] bytes) where T : class
		{
			var result = JsonUtility.Deserialize<T>(bytes);
			// A null result is reported as a SerializingException that names the block's kind.
			SerializingException.Check(result != null, "データエラー：" + kind);
			return result;
		}

		/// <summary>種類付きデータをバイナリライターに書く。</summary>
		public void WriteData(Kind kind, byte[] buf)
		{
			WriteKind(kind);
			// The length goes first as a 4-byte Int32 so the reader can fetch exactly the payload.
			// A null buf throws here, after the kind byte has already been written.
			_writer.Write(buf.Length);
			_writer.Write(buf);
		}
		private void WriteKind(Kind kind)
		{
			_writer.Write((byte)kind);
		}

		/// <summary>次に読む種類を取得する</summary>
		private Kind ReadKind()
		{
			try
			{
				// The byte is cast without checking, and out-of-range values are rejected later by
				// the switch in ReadTransactionInternal. End of stream is read as Eof, so a stream
				// without a trailing Eof still ends normally.
				return (Kind)_reader.ReadByte();
			}
			catch (EndOfStreamException)
			{
				//終わってしまった場合
				return Kind.Eof;
			}
		}
		#endregion
		/// <summary>
		/// These numbers are written as each block's kind byte, so changing a value breaks reading
		/// of existing streams. 0 must stay Eof, since ReadTransaction stops on it.
		/// </summary>
		public enum Kind : byte
		{
			Eof = 0,
			/// <summary>指定付きのテーブル（空のレコードがある）</summary>
			AssignedAddingTable = 1,
			/// <summary>名前だけつけたテーブル（レコードがない）</summary>
			AddingTable = 2,
			/// <summary>テーブルの中に入れるレコード内容</summary>
			AddingTable_Record = 3,
			/// <summary>テーブル削除</summary>
			DeletingTable = 4,
			/// <summary>テーブル情報変更</summary>
			ChangingTableInfo = 5,

			/// <summary>指定付きのリスト値リスト</summary>
			AssignedAddingValueList = 6,
			/// <summary>指定なしのリスト値リスト</summary>
			AddingValueList = 7,
			/// <summary>リスト値リスト削除</summary>
			DeletingValueList = 8,
			/// <summary>リスト値リスト更新</summary>
			ChangingValueList = 9,

			/// <summary>スキーマ更新</summary>
			UpdatingSchema = 10,

			/// <summary>指定ありレコード追加</summary>
			AssignedAddingRecord = 11,
			/// <summary>指定なしレコード追加</summary>
			AddingRecord = 12,
			/// <summary>レコード更新</summary>
			UpdatingRecord = 13,
			/// <summary>レコード削除</summary>
			DeletingRecords = 14,

			/// <summary>自動番号情報</summary>
			AutoNumberInfo = 15,

			/// <summary>テーブル順序情報</summary>
			UpdatingRecordOrder = 16,
		}
	}

}
