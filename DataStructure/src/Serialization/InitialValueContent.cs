/*
 * Stores a field's initial value as a tagged record in which Type says which of Str, Double or
 * RecordId holds the value. GetContent builds the record from a value object, and GetValue turns
 * it back, rebuilding a record id against the link table passed in.
 */
namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class InitialValueContent : ActionContent
	{
		private const int TypeStr = 1;
		private const int TypeDouble = 2;
		private const int TypeRecordId = 3;

		/// <summary>
		/// 種類（文字列値:1/数値値:2/参照リンク項目のデータID:3）を取得／設定します。
		/// </summary>
		public int Type { get; set; }

		/// <summary>
		/// 文字列値を取得／設定します。
		/// </summary>
		public string? Str { get; set; }

		/// <summary>
		/// 数値値を取得／設定します。
		/// </summary>
		public double Double { get; set; }

		/// <summary>
		/// データIDの値を取得／設定します。
		/// </summary>
		public int RecordId { get; set; }

		/// <summary>
		/// 引数のvalueでコンテンツを初期化し、コンテンツを返します。
		/// </summary>
		/// <param name="value">値を格納したオブジェクトを指定してください。</param>
		public static InitialValueContent? GetContent(object? value)
		{
			if (value == null)
			{
				return null;
			}


			var content = new InitialValueContent();

			var type = value.GetType();
			if (type == typeof(string))
			{
				content.Type = TypeStr;
				content.Str = (string)value;
			}
			else if (type == typeof(double))
			{
				content.Type = TypeDouble;
				content.Double = (double)value;
			}
			else
			{
				// Any value that is neither a string nor a double is cast to RecordId; an empty
				// RecordId yields null, the same as having no initial value.
				var recordId = (DataStructure.RecordId)value;
				if (recordId.IsEmpty)
				{
					return null;
				}

				content.Type = TypeRecordId;
				content.RecordId = recordId.Value;
			}

			return content;
		}

		/// <summary>
		/// 値を取得して返します。
		/// </summary>
		/// <param name="db">dbを指定してください。</param>
		/// <param name="linkTableId">参照先のテーブル ID</param>
		public object? GetValue(IDatabase db, TableId linkTableId)
		{
			switch (Type)
			{
				case TypeStr:
					return Str;
				case TypeDouble:
					return Double;
				case TypeRecordId:
					// Only the record number is stored, so the table part comes from the caller's
					// linkTableId.
					return DataStructure.RecordId.Get(linkTableId.Value, this.RecordId);
				default:
					// Unknown types, including 0 on a content whose Type was never set, give null.
					return null;
			}
		}

		#region ActionContent の実装

		/// <summary>
		/// コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		/// 本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">コンテキスト共有オブジェクトのSharedContextを指定してください。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
		}

		#endregion ActionContent の実装
	}
}
