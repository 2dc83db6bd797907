#nullable enable
using DataStructure.Impl;
using DataStructure.Util;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableSchemaContent : ActionContent
	{
		/// <summary>
		/// IDを取得／設定します。
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// Ageを取得／設定します。
		/// </summary>
		public long Age { get; set; }

		/// <summary>
		/// InfoAgeを取得／設定します。
		/// </summary>
		public long InfoAge { get; set; }

		/// <summary>
		/// 名前を取得／設定します。
		/// </summary>
		public string? Name { get; set; }

		/// <summary>
		/// SchemaContent を取得／設定します。
		/// </summary>
		public SchemaContent? Schema { get; set; }

		/// <summary>
		/// TableSchemaContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableSchemaContent()
		{ }

		/// <summary>
		/// TableSchemaContentクラスの新しいインスタンスを初期化します。
		/// TableSchemaContentが使用する各プロパティは、引数で渡されたImplTableの値で初期化されます。
		/// </summary>
		/// <param name="table">値を格納するImplTableを指定してください。</param>
		internal TableSchemaContent(IImplTable table)
		{
			Id = table.Id.Value;
			// Age and InfoAge are sent separately so that the schema and the table info can each
			// be checked on their own.
			Age = table.Age;
			InfoAge = table.InfoAge;
			Name = table.Name;
			Schema = new SchemaContent(table.GetImplSchema());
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
		/// TableSchemaの機能に基づいた、最小バージョンを取得する、コンテキストを使用する拡張ポイントのメソッドです。
		/// </summary>
		/// <param name="context">versionContextを指定してください。</param>
		public void GetFunctionVersion(VersionContext context)
		{
			// The table's own ID lets fields see links back to this table.
			Schema?.GetFunctionVersion(context, Id);
		}

		#endregion バージョン情報管理
	}
}
