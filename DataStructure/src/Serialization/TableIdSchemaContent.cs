#nullable enable
using DataStructure.Impl;
using DataStructure.Util;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableIdSchemaContent : ActionContent
	{
		/// <summary>
		/// Idを取得／設定します。
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// SchemaContentを取得／設定します。
		/// </summary>
		public SchemaContent? Schema { get; set; }

		/// <summary>
		/// TableIdSchemaContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableIdSchemaContent()
		{
		}

		/// <summary>
		///     TableIdSchemaContentクラスの新しいインスタンスを初期化します。
		///     TableIdSchemaContentが使用する各プロパティは、引数で渡されたImplSchemaの値で初期化されます。
		/// </summary>
		/// <param name="schema">値を格納するImplSchemaを指定してください。</param>
		internal TableIdSchemaContent(IImplSchema schema)
		{
			// The table ID is passed on to the version check so that links back to the same table
			// can be detected.
			Id = schema.Table.Id.Value;
			Schema = new SchemaContent(schema);
		}

		/// <summary>
		/// TableIdを返します。
		/// </summary>
		/// <param name="db">対象のIDatabaseを指定してください。</param>
		public TableId GetTableId(IDatabase db)
		{
			return TableId.Get(db, Id);
		}

		internal IImplTable GetImplTable(IDatabase db)
		{
			TableId tableId = TableId.Get(db, Id);
			// Returns null when the table is not an IImplTable, and GetSchema then fails.
			return db.GetTable(tableId) as IImplTable;
		}

		/// <summary>
		/// SchemaContentを返します。
		/// </summary>
		/// <param name="db">対象のIDatabaseを指定してください。</param>
		/// <seealso cref="IImplTable.CreateSchema(SchemaContent)"/>
		public ISchema? GetSchema(IDatabase db)
		{
			// A null Schema is passed straight to CreateSchema.
			return GetImplTable(db).CreateSchema(Schema);
		}

		#region ActionContent の実装

		/// <summary>
		///     コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		///     本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">コンテキスト共有オブジェクトのSharedContextを指定してください。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
			Schema?.SetContext(context);
		}

		#endregion ActionContent の実装

		#region バージョン情報管理

		/// <summary>
		/// TableIdSchemaの機能に基づいた、最小バージョンを取得する、コンテキストを使用する拡張ポイントのメソッドです。
		/// </summary>
		/// <param name="context">versionContextを指定してください。</param>
		public void GetFunctionVersion(VersionContext context)
		{
			// A null Schema adds no version requirement.
			Schema?.GetFunctionVersion(context, Id);
		}

		#endregion バージョン情報管理
	}
}
