/*
 * Holds one queued file to send to the server; HasMutableData is fixed at construction, while
 * FileName and Bytes are set afterwards.
 */
namespace DataStructure.Net
{
	/// <summary>
	/// サーバーへ作成したファイルの送信キュー
	/// </summary>
	public class CommittingData
	{
		/// <summary>変更中データが含まれているか</summary>
		public bool HasMutableData { get; }

		/// <summary>展開時のファイル名</summary>
		public string? FileName { get; set; }

		/// <summary>展開するデータ</summary>
		public byte[]? Bytes { get; set; }

		public CommittingData(bool hasMutableData)
		{
			HasMutableData = hasMutableData;
		}
	}
}
