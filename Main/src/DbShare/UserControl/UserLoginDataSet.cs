// CS1591警告を抑止
#pragma warning disable CS1591

using System.Collections.Generic;
using System.Linq;
using UiSupporting;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// ユーザーログインデータリスト
	/// </summary>
	internal class UserLoginDataSet
	{
		#region プロパティ

		/// <summary>
		/// 現在のスペースIDを取得・設定
		/// </summary>
		public SpaceId CurrentSpaceId { get; set; } = SpaceId.Empty;

		#endregion


		#region 変数

		/// <summary>
		/// データ
		/// </summary>
		private readonly Dictionary<SpaceId, UserLoginDataContent> _contentDic;

		#endregion


		#region 初期化

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public UserLoginDataSet(UserLoginDataContent[]? dataContents)
		{
			// Entries are keyed by the space id inside each content. A null array gives an empty
			// store, and two contents with the same space id make ToDictionary throw.
			this._contentDic = dataContents?.ToDictionary(d => d.Content.GetSpaceId()) ?? new Dictionary<SpaceId, UserLoginDataContent>();
		}

		#endregion


		#region 操作関数

		/// <summary>
		/// 保持情報を更新
		/// </summary>
		public void Update(SpaceId spaceId, UserLoginContent content)
		{
			// An existing entry is changed in place, which keeps its AutoLogin flag, while a space
			// seen for the first time starts with AutoLogin false.
			if (this._contentDic.TryGetValue(spaceId, out var dataContent))
			{
				// 既存情報を更新
				dataContent.Content = content;
			}
			else
			{
				// 新規情報を保持
				this._contentDic[spaceId] = new UserLoginDataContent()
				{
					AutoLogin = false,
					Content = content
				};
			}
		}

		/// <summary>
		/// 現在のスペースの情報を取得
		/// </summary>
		public UserLoginDataContent GetCurrentContent()
		{
			if (this._contentDic.TryGetValue(this.CurrentSpaceId, out var dataContent))
				return dataContent;

			// データがなければ作成
			var content = new UserLoginDataContent()
			{
				AutoLogin = false,
				Content = UserLoginContent.CreateEmpty(this.CurrentSpaceId)
			};
			// The created entry is stored, so repeated calls for the same CurrentSpaceId return
			// the same object and later Update calls for that space modify it. With the default
			// Empty id, the entry is stored under SpaceId.Empty.
			this._contentDic[this.CurrentSpaceId] = content;
			return content;
		}

		#endregion
	}
}
