/*
 * Carries a list of (table, record) pairs as parallel arrays of table ids, record ids and caption
 * names, and turns the first two arrays back into TableIdAndRecordId values. Names is filled when
 * the content is built and is not read back here.
 */
using System.Linq;
using System.Collections.Generic;
using DataStructure.Keys;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class RecordIdsContent
	{
		/// <summary>
		///  TableIdの配列を取得／設定します。
		/// </summary>
		public int[]? Tables { get; set; }

		/// <summary>
		/// RecordIdの配列を取得／設定します。
		/// </summary>
		public int[]? Records { get; set; }

		/// <summary>
		/// レコード名の配列を取得／設定します。
		/// </summary>
		public string[]? Names { get; set; }

		/// <summary>
		/// RecordIdsContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public RecordIdsContent()
		{
		}

		/// <summary>
		/// RecordIdsContentクラスの新しいインスタンスを初期化します。
		/// RecordIdsContentが使用する各プロパティは、引数で渡されたTableIdAndRecordIdの値で初期化されます。
		/// </summary>
		/// <param name="tableIdAndRecordIds">値を格納するTableIdAndRecordIdを指定してください。</param>
		/// <param name="db">値を格納するIDatabaseを指定してください。</param>
		public RecordIdsContent(IList<TableIdAndRecordId>? tableIdAndRecordIds, IDatabase db)
		{
			if (tableIdAndRecordIds == null)
			{
				// A null list leaves all three arrays null, and GetTableIdAndRecordIds maps that
				// to an empty result.
				return;
			}

			Tables = tableIdAndRecordIds.Select(pair => pair.TableId.Value).ToArray();
			Records = tableIdAndRecordIds.Select(pair => pair.RecordId.Value).ToArray();
			Names = tableIdAndRecordIds.Select(pair => GetRecordName(db, pair)).ToArray();
		}

		private static string GetRecordName(IDatabase db, TableIdAndRecordId tableIdAndRecordId)
		{
			// Gets the record's caption through its table in db.
			return db.GetTable(tableIdAndRecordId.TableId).GetRecord(tableIdAndRecordId.RecordId).GetCaptionName();
		}

		/// <summary>
		/// テーブルIDとレコードIDの配列を返します。
		/// </summary>
		/// <param name="db">対象のDBを指定してください。</param>
		/// <seealso cref="TableId.Get(IDatabase,int)"/>
		/// <seealso cref="RecordId.Get(int,int)"/>
		/// <seealso cref="TableIdAndRecordId"/>
		public TableIdAndRecordId[] GetTableIdAndRecordIds(IDatabase db)
		{
			if (Tables == null || Records == null)
			{
				return new TableIdAndRecordId[0];
			}

			// When the lengths differ, the result is cut to the shorter array: 3 table ids with 2
			// record ids give 2 pairs.
			var length = System.Math.Min(Tables.Length, Records.Length);
			var ret = new TableIdAndRecordId[length];
			for (int i = 0; i < length; i++)
			{
				var tableId = Tables[i];
				var table = TableId.Get(db, tableId);
				// RecordId.Get takes the raw table number from the same position in Tables.
				var record = RecordId.Get(tableId, Records[i]);
				ret[i] = new TableIdAndRecordId(table, record);
			}
			return ret;
		}
	}
}
