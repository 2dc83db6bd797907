using CommonData;
using DataStructure.Impl;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class LinkInfoContent : ActionContent
	{
		/// <summary>
		/// テーブルIDを取得／設定します。
		/// </summary>
		public int LinkTableId { get; set; }

		/// <summary>
		/// フィールドIDを取得／設定します。
		/// </summary>
		public int LinkFieldId { get; set; }

		/// <summary>
		/// 参照元項目のFieldIdを取得／設定します。
		/// </summary>
		public int SourceFieldId { get; set; }

		/// <summary>
		/// 拡張設定を取得／設定します。
		/// </summary>
		public int Bools { get; set; }

		/// <summary>
		/// LinkInfoContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public LinkInfoContent()
		{
		}

		/// <summary>
		///     LinkInfoContentクラスの新しいインスタンスを初期化します。
		///     LinkInfoContentが使用する各プロパティは、引数で渡されたLinkFieldInfoの値で初期化されます。
		/// </summary>
		/// <param name="linkInfo">値を格納するLinkFieldInfoを指定してください。</param>
		internal LinkInfoContent(LinkFieldInfo linkInfo)
		{
			LinkTableId = linkInfo.LinkTableId.Value;
			LinkFieldId = linkInfo.LinkFieldId.Value;

			SourceFieldId = linkInfo.SourceFieldId.Value;

			Bools = GetBools(linkInfo);
		}

		/// <summary>
		/// 拡張属性を返します。
		/// </summary>
		/// <param name="linkInfo">LinkFieldInfo を指定してください。</param>
		public static int GetBools(LinkFieldInfo linkInfo)
		{
			// Bit 0 is AutoLink and bit 1 is AutoInput; for example both set gives 3.
			return ((linkInfo.IsAutoLink ? 1 : 0) << 0) | ((linkInfo.IsAutoInput ? 1 : 0) << 1);
		}

		/// <summary>
		/// LinkFieldInfoを返します。
		/// </summary>
		/// <param name="table">table を指定してください。</param>
		public LinkFieldInfo GetLinkFieldInfo(ITable table, IBand band)
		{
			IDatabase db = table.Db;
			return new LinkFieldInfo
			{
				LinkTableId = TableId.Get(db, this.LinkTableId),
				IsAutoLink = (this.Bools & 1) != 0,
				IsAutoInput = (this.Bools & 2) != 0,
				LinkFieldId = LinkFieldId == 0 ? FieldId.Empty : new FieldId(this.LinkFieldId),
				SourceFieldId = FieldId.Get(table, SourceFieldId),
			};
		}

		#region ActionContent の実装

		/// <summary>
		/// コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		/// 本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">意味なし。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
		}

		#endregion ActionContent の実装
	}
}
