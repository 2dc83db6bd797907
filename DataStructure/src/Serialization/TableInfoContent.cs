#nullable enable

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableInfoContent
	{
		/// <summary>
		/// Tableを取得／設定します。
		/// </summary>
		public int Table { get; set; }

		/// <summary>
		/// 名前を取得／設定します。
		/// </summary>
		public string? Name { get; set; }

		/// <summary>
		/// TableInfoContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableInfoContent()
		{
		}

		/// <summary>
		/// TableInfoContentクラスの新しいインスタンスを初期化します。
		/// TableInfoContentが使用する各プロパティは、引数で渡されたTableInfoの値で初期化されます。
		/// </summary>
		/// <param name="tableInfo">値を格納するTableInfoを指定してください。</param>
		public TableInfoContent(TableInfo tableInfo)
		{
			Table = tableInfo.TableId.Value;
			Name = tableInfo.Name;
		}

		/// <summary>
		/// TableInfoを返します。
		/// </summary>
		/// <param name="db">対象のDBを指定してください。</param>
		public TableInfo GetTableInfo(IDatabase db)
		{
			TableId tableId = TableId.Get(db, Table);

			// The name sent by the client overrides the name read from the table.
			return new TableInfo(db.GetTable(tableId)) { Name = Name };
		}
	}
}
