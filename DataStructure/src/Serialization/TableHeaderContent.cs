/*
 * Captures what is needed to recreate a table: the next record id to assign, the table's schema as
 * TableSchemaContent and, when a holder is given, auto-number data. GetTable hands the whole
 * content to IImplDatabase.NewTable, and context sharing and version checks are passed through to
 * TableSchema.
 */
#nullable enable
using DataStructure.AutoNumber;
using DataStructure.Impl;
using DataStructure.Util;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class TableHeaderContent : ActionContent
	{
		/// <summary>
		/// NextRecordIdを取得／設定します。
		/// </summary>
		public int NextRecordId { get; set; }

		/// <summary>
		/// TableSchemaContentを取得／設定します。
		/// </summary>
		public TableSchemaContent TableSchema { get; set; }

		/// <summary>
		/// AutoNumberを取得／設定します。
		/// </summary>
		public AutoNumberProvidedContent.AutoNumberDataAndField[]? AutoNumberData { get; set; }

		/// <summary>
		/// TableHeaderContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public TableHeaderContent()
		{
		}

		/// <summary>
		///     TableHeaderContentクラスの新しいインスタンスを初期化します。
		///     TableHeaderContentが使用する各プロパティは、引数で渡されたITableとAutoNumberContentHolderの値で初期化されます。
		/// </summary>
		/// <param name="table">値を格納するITableを指定してください。</param>
		/// <param name="autoNumberContentHolder">値を格納するAutoNumberContentHolderを指定してください。</param>
		public TableHeaderContent(ITable table, AutoNumberContentHolder? autoNumberContentHolder)
		{
			// The table must be an IImplTable, because the as cast gives null otherwise and the
			// next line dereferences the result.
			IImplTable implTable = table as IImplTable;

			NextRecordId = implTable.GetNextRecordId().Value;

			TableSchema = new TableSchemaContent(implTable);

			// A null holder leaves AutoNumberData null.
			AutoNumberData = autoNumberContentHolder?.GetAutoNumberInfoForNewTable(table);
		}

		internal IImplTable GetTable(IImplDatabase db)
		{
			return db.NewTable(this);
		}


		#region ActionContent の実装

		/// <summary>
		///     コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		///     本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">コンテキスト共有オブジェクトのSharedContextを指定してください。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
			// A content without TableSchema passes the context nowhere.
			TableSchema?.SetContext(context);
		}

		#endregion ActionContent の実装

		#region バージョン情報管理

		/// <summary>
		/// TableHeaderの機能に基づいた、最小バージョンを取得する、コンテキストを使用する拡張ポイントのメソッドです。
		/// </summary>
		/// <param name="context">versionContextを指定してください。</param>
		public void GetFunctionVersion(VersionContext context)
		{
			// A missing schema adds no version requirement.
			TableSchema?.GetFunctionVersion(context);
		}

		#endregion バージョン情報管理
	}
}
