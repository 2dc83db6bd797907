/*
 * Buffers kind-tagged byte blocks in memory, keeping the order in which they were added.
 * GetDataReader replays them through TransactionSerializer.WriteData into one stream, so the
 * reader gets the same block layout that ReadTransaction reads.
 */
using System.Collections.Generic;
using System.IO;

namespace DataStructure.Serialization
{
	/// <summary>シリアライズされたトランザクションのデータ部分</summary>
	public class TransactionData
	{
		private readonly List<Item> _itemList = new List<Item>();

		/// <summary>トランザクションデータを追記</summary>
		public void Add(TransactionSerializer.Kind kind, byte[] bytes)
		{
			_itemList.Add(new Item(kind, bytes));
		}

		/// <summary>トランザクションでデータを設定したか</summary>
		public bool HasData() { return _itemList.Count > 0; }

		/// <summary>データを取り出す</summary>
		public BinaryReader GetDataReader(IDatabase db)
		{
			return new BinaryReader(new MemoryStream(GetTransactionBytes(db)));
		}
		private byte[] GetTransactionBytes(IDatabase db)
		{
			var destinationStream = new MemoryStream();
			using (var dstWriter = new BinaryWriter(destinationStream))
			{
				var dstSerializer = new TransactionSerializer(db, dstWriter);
				foreach (var item in _itemList)
				{
					dstSerializer.WriteData(item.Kind, item.Bytes);
				}
			}
			destinationStream.Close();
			// GetBuffer returns the whole internal buffer, so any unused tail is zero bytes. No
			// Eof is written; a reader meets that tail as Kind.Eof, or reaches end of stream,
			// which ReadKind also treats as Eof.
			return destinationStream.GetBuffer();
		}

		/// <summary>トランザクションデータ</summary>
		private class Item
		{
			public TransactionSerializer.Kind Kind { get; }
			public byte[] Bytes { get; }
			public Item(TransactionSerializer.Kind kind, byte[] bytes)
			{
				Kind = kind;
				Bytes = bytes;
			}
		}
	}

}
