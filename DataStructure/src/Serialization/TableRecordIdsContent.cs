using System.Linq;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableRecordIdsContent
	{
		/// <summary>
		/// APPシリアルを取得／設定します。
		/// </summary>
		public long AppSerial { get; set; }

		/// <summary>
		/// Tableを取得／設定します。
		/// </summary>
		public int Table { get; set; }

		/// <summary>
		/// RecoredIdの配列を取得／設定します。
		/// </summary>
		public int[]? Records { get; set; }

		/// <summary>
		/// 配列の数が０かnullのとき、true を返し、それ以外で false を返します。
		/// </summary>
		public bool IsEmpty
		{
			// Null and zero length mean the same thing to callers.
			get { return Records == null || Records.Length == 0; }
		}

		/// <summary>
		/// TableRecordIdsContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableRecordIdsContent()
		{ }

		/// <summary>
		/// TableRecordIdsContentクラスの新しいインスタンスを初期化します。
		/// TableRecordIdsContentが使用する各プロパティは、引数で渡されたTableId、int型数値、APPシリアルの値で初期化されます。
		/// </summary>
		/// <param name="tableId">値を格納するTableIdを指定してください。</param>
		/// <param name="recordIds">値を格納するRecordIdを指定してください。</param>
		/// <param name="appSerial">値を格納するint型数値を指定してください。</param>
		public TableRecordIdsContent(TableId tableId, RecordId[]? recordIds, long appSerial)
		{
			AppSerial = appSerial;

			Table = tableId.Value;
			// A null input keeps Records null, and IsEmpty then returns true.
			Records = recordIds?.Select(id => id.Value).ToArray();
		}

		/// <summary>
		/// RecordId の配列を返します。
		/// </summary>
		public RecordId[] GetRecordId()
		{
			// Do not response null.
			return Records?.Select(r => RecordId.Get(Table, r)).ToArray() ?? RecordId.EmptyArray;
		}
	}
}
