using System.Linq;
using System.Collections.Generic;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableIdsContent
	{
		/// <summary>
		/// TableIdの配列を取得／設定します。
		/// </summary>
		public int[]? Ids { get; set; }

		/// <summary>
		/// 各テーブルのレコード ID の配列を取得／設定します。
		/// </summary>
		public int[][]? Records { get; set; }

		/// <summary>
		/// 各テーブルのレコード名の配列を取得／設定します。
		/// </summary>
		public string[][]? RecordNames { get; set; }

		/// <summary>
		/// TableIdsContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableIdsContent()
		{
		}

		/// <summary>
		/// TableIdsContentクラスの新しいインスタンスを初期化します。
		/// TableIdsContentが使用する各プロパティは、引数で渡されたTableIdとIDatabaseの値で初期化されます。
		/// </summary>
		/// <param name="tableIds">値を格納するTableIdを指定してください。</param>
		/// <param name="db">値を格納するIDatabaseを指定してください。</param>
		public TableIdsContent(IList<TableId>? tableIds, IDatabase db)
		{
			// With a null list Ids stays null, and GetTableIds then returns an empty array.
			if (tableIds == null)
			{
				return;
			}

			var length = tableIds.Count;
			Ids = new int[length];
			Records = new int[length][];
			RecordNames = new string[length][];
			for (int i = 0; i < length; i++)
			{
				var tableId = tableIds[i];
				Ids[i] = tableId.Value;
				var table = db.GetTable(tableId);
				// The record list is read once, so the IDs and the names describe the same records
				// in the same order.
				var recordIds = table.GetAllRecordIdList();
				Records[i] = recordIds.Select(recordId => recordId.Value).ToArray();
				// The names are parallel to Records[i].
				RecordNames[i] = recordIds.Select(recordId => table.GetCaptionName(recordId)).ToArray();
			}
		}

		/// <summary>
		/// TableIdの配列を返します。
		/// </summary>
		/// <param name="db">対象のDBを指定してください。</param>
		/// <seealso cref="TableId.Get(IDatabase,int)"/>
		public TableId[] GetTableIds(IDatabase db)
		{
			// A null list gives an empty array, never null.
			if (Ids == null)
			{
				return new TableId[0];
			}

			return Ids.Select(i => TableId.Get(db, i)).ToArray();
		}
	}
}
