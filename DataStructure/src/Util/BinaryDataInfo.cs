/*
 * Writes a batch of binary data items to a stream and reads them back. The stream holds an Int32
 * count and then, per item, its category name, Int64 id, Int32 byte length and the bytes;
 * WriteData fetches each item's bytes from the database and writes them, and ReadData reads the
 * same order back and hands each item to a callback. LoadData only requests each item's data from
 * the database without keeping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DataStructure.Util {

    /// <summary>
    /// バイナリーデータ一括処理クラス
    /// </summary>
    public class BinaryDataInfo {

        public List<Item> ItemList { get; } = new List<Item>();

        /// <summary>
        /// バイナリーデータのストリームへの出力
        /// </summary>
        public async Task WriteData(IDatabase db, BinaryWriter writer) {
            int count = this.ItemList.Count;
            // The count comes first so ReadData knows how many entries follow.
            writer.Write(count);
            foreach (Item item in this.ItemList) {
                // ここでGetBinaryData()を呼ぶと、サーバーへ行ってしまう。
                // ローカルDBの年齢が、バイナリーデータの存在する年齢に
                // まだ達していないかもしれないから。
                // 年齢を通知して初めてバイナリーデータが使えるようになる。
                // 今回は、そのバイナリーデータがサーバーから来ることを承知の上で
                // ここでGetBinaryData()を実行する必要がある。
                byte[] data = await db.GetBinaryDataAsync(item.CategoryName, item.Id);
                writer.Write(item.CategoryName);
                writer.Write(item.Id);
                // The length prefix lets the reader take exactly this item's bytes before the next
                // category name.
                writer.Write(data.Length);
                writer.Write(data);
            }
        }

        /// <summary>
        /// バイナリーデータの読み込み
        /// </summary>
        public static async Task ReadData(BinaryReader reader,
            Func<BinaryDataInfo.Item, byte[], Task> func) {
            var count = ReadCount(reader);
            for (int i = 0; i < count; i++) {
                var item = new Item {
                    CategoryName = reader.ReadString(),
                    Id = reader.ReadInt64(),
                };
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short item is detected here.
                if (length != data.Length) {
                    throw new IOException("データの読み込み不足");
                }
                // Items go to func one at a time; the next item is read only after the previous
                // task completes.
                await func(item, data);
            }
        }

        /// <summary>
        /// reader内の要素数を読む。reader内が空ならば0を返す。
        /// </summary>
        static int ReadCount(BinaryReader reader) {
            try {
                // A stream ending before four bytes are available, an empty one included, counts
                // as zero items.
                return reader.ReadInt32();
            } catch (EndOfStreamException) {
                return 0;
            }
        }

        /// <summary>
        /// 編集中テーブルへの取り込み
        /// </summary>
        public async Task LoadData(IDatabase db) {
            foreach (var item in this.ItemList) {
                // The returned bytes are discarded; only the fetch itself is wanted.
                await db.GetBinaryDataAsync(item.CategoryName, item.Id);
            }
            return;
        }

        public class Item{
            public string CategoryName { get; set; }
            public long Id { get; set; }
        }
    }
}
