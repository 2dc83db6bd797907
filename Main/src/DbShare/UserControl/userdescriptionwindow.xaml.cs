/*
 * Shows a dialog for adding a user to a space or editing an existing one, and treats the user as
 * new exactly when the original user is null. The constructor works in a fixed order: SetMode sets
 * the title, read-only fields and visibility, SetUser copies the user into the controls, and only
 * then are change handlers attached, so the initial filling does not enable OK. OK runs Send,
 * which submits an add or update request, awaits the result callback and closes the window. Cancel
 * and Escape run End, which asks before discarding edits to an existing user.
 */
using Infragistics.Controls.Editors;
using Main.DbShare.Permissions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Generators;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// ユーザー情報ウィンドウ
	/// </summary>
	public partial class UserDescriptionWindow : Window
	{
		#region 定義

		/// <summary>
		/// 新規ユーザーか
		/// </summary>
		private bool IsNew => (this._orgUser is null);

		/// <summary>
		/// 初期設定状態のパスワードか
		/// </summary>
		private bool IsInitialPass => (this.IsNew ? true : (this._orgUser?.IsInitialPass ?? false));

		/// <summary>
		/// 変更前のアクセスグループID取得
		/// </summary>
		private PermissionsGroupId OriginalGroupId => (this._orgUser?.GetGroupId() ?? PermissionsGroupId.Default);

		#endregion


		#region 変数

		/// <summary>
		/// UIグローバル情報
		/// </summary>
		private readonly UiGlobal _uiGlobal = null;

		/// <summary>
		/// 接続中スペースID
		/// </summary>
		private readonly SpaceId _spaceId;

		/// <summary>
		/// API操作補助
		/// </summary>
		private readonly ShareSpaceApiHelper _apiHelper = null;

		/// <summary>
		/// 変更前のユーザー情報
		/// ※新規追加時はnull
		/// </summary>
		private readonly SpaceUser _orgUser = null;

		/// <summary>
		/// 終了時に呼び出す処理
		/// </summary>
		private readonly Func<SpaceId, SpaceUser, Task> _resultFunc = null;

		/// <summary>
		/// UI操作禁止用
		/// </summary>
		private readonly UiLocker _uiLocker = null;

		#endregion


		#region 初期化

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public UserDescriptionWindow(UiGlobal uiGlobal, SpaceId spaceId, SpaceUser user, bool canEditGroup, GroupInfo[] groupInfos, Func<SpaceId, SpaceUser, Task> resultFunc)
		{
			this.InitializeComponent();

			// スペース情報
			this._uiGlobal = uiGlobal;
			this._spaceId = spaceId;
			this._apiHelper = new ShareSpaceApiHelper(new Net.NetHelper());

			//----------------------------------------

			// ユーザー情報
			this._orgUser = user;

			// 終了時処理
			this._resultFunc = resultFunc;

			//----------------------------------------

			// UI操作禁止
			this._uiLocker = new UiLocker(this.BasePanel);

			//----------------------------------------

			// 項目の説明
			this.IdHelpLink.SetHelp("ユーザーを一意に特定するもの\n例：社員番号、メールアドレス\n(重複禁止、変更不可)");
			this.GroupHelpLink.SetHelp("アクセス権のグループ\n(アクセス出来る対象を決定)");
			this.NameHelpLink.SetHelp("画面に表示する名前\n(省略時はログインID)");

			// モード
			this.SetMode(isNew: this.IsNew, canEditGroup, isInitialPass: this.IsInitialPass, userName: user?.GetDisplayName());

			//----------------------------------------

			// ユーザー情報を表示
			this.SetUser(user, groupInfos);

			//----------------------------------------

			this.KeyDown += this.WindowKeyDown;

			// These handlers are attached after SetUser so that the initial texts do not count as
			// an edit; any later change to the ID, group, password, name or memo enables OK.
			this.IdTextBox.TextChanged += (a, b) => this.TextChanged();
			this.GroupComboEditor.SelectionChanged += (a, b) => this.TextChanged();
			this.PassTextBox.TextChanged += (a, b) => this.TextChanged();
			// Copy takes the text currently in the password box, not the stored password.
			this.CopyButton.Click += (a, b) => uiGlobal.SetClipboard(this.PassTextBox.Text);
			this.NameTextBox.TextChanged += (a, b) => this.TextChanged();
			this.MemoTextBox.TextChanged += (a, b) => this.TextChanged();

			this.OkButton.Click += this.OkButtonClick;
			this.CancelButton.Click += this.CancelButtonClick;
		}

		/// <summary>
		/// モードを設定
		/// </summary>
		private void SetMode(bool isNew, bool canEditGroup, bool isInitialPass, string userName)
		{
			// タイトルバー
			this.Title = isNew
						? $"ユーザー追加"
						: $"{userName} - ユーザー情報";

			// ユーザーIDの編集可否（新規以外は不可）
			this.IdTextBox.IsReadOnly = !isNew;

			//----------------------------------------

			// OKボタン表示
			this.OkButton.Content = isNew
									? "OK"
									: "更新";

			// キャンセルボタン表示
			this.CancelButton.Content = isNew
										? "キャンセル"
										: "閉じる";

			//----------------------------------------

			// 既存ユーザーはパスワード編集不可、OKボタンは変更されるまで無効
			if (!isNew)
			{
				// OK starts disabled for an existing user, and End uses its enabled state as the
				// sign that something changed.
				this.PassTextBox.IsReadOnly = true;
				this.OkButton.IsEnabled = false;
			}

			//----------------------------------------

			// アクセスグループの編集
			if (canEditGroup)
				this.GroupBorder.Visibility = Visibility.Collapsed;
			else
				this.GroupComboEditor.Visibility = Visibility.Collapsed;

			// 初期設定状態のパスワード
			if (isInitialPass)
				this.ViewPassBorder.Visibility = Visibility.Collapsed;
			else
			{
				this.InitPassGrid.Visibility = Visibility.Collapsed;
				this.CopyButton.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// ユーザー情報を設定
		/// </summary>
		private void SetUser(SpaceUser user, GroupInfo[] groupInfos)
		{
			// ユーザーID
			this.IdTextBox.Text = user?.LoginId ?? "";

			// アクセスグループ
			var groupId = user?.GetGroupId() ?? PermissionsGroupId.Default;
			// This check depends on SetMode having run first: the combo stays visible only when
			// canEditGroup was true, and otherwise the group name is shown as plain text.
			if (this.GroupComboEditor.Visibility == Visibility.Visible)
			{
				UiSupporting.UiUtilities.ControlUtility.SetupSelectComboEditor(this.GroupComboEditor, null, null);
				this.GroupComboEditor.ItemsSource = this.GetGroupComboItems(groupInfos);
				this.GroupComboEditor.SelectedValue = groupId;
			}
			else
			{
				// If the id is not among groupInfos, the text is left empty.
				var group = groupInfos.FirstOrDefault(g => g.GetGroupId() == groupId);
				this.GroupTextBlock.Text = group?.Name ?? "";
			}

			// パスワード
			if (this.IsNew)
				this.PassTextBox.Text = new PasswordGenerator(6).GetPassword();
			else
			{
				// Only an existing user still in the initial-password state gets the stored
				// password in the box, and the label shows only whether a password is stored.
				if (this.IsInitialPass)
					this.PassTextBox.Text = this._orgUser?.LoginPass ?? "";
				this.PassTextBlock.Text = string.IsNullOrEmpty(this._orgUser?.LoginPass) ? "なし" : "設定済み";
			}

			// 名前
			this.NameTextBox.Text = user?.Name ?? "";

			// メモ
			this.MemoTextBox.Text = user?.Memo ?? "";
		}

		#endregion


		#region 操作用内部関数

		/// <summary>
		/// アクセスグループ用ComboEditorアイテム生成
		/// </summary>
		private PermissionsGroupComboEditorItem[] GetGroupComboItems(GroupInfo[] groupInfos)
		{
			// Turns the flat group array into a tree and then back into a depth-first list, so
			// that each child follows its parent in the combo with a Layer one greater than its
			// parent's.
			var list = new List<PermissionsGroupComboEditorItem>();

			var groupDic = new Dictionary<PermissionsGroupId, PermissionsGroupComboEditorItem>();
			foreach (var groupInfo in groupInfos)
			{
				var groupId = groupInfo.GetGroupId();
				var item = new PermissionsGroupComboEditorItem(groupId, groupInfo.Name);

				// A parent is found only if it came earlier in the array, and a group whose parent
				// comes later or is absent becomes a root. For example, [A, B(parent A), C(parent
				// B)] gives the order A, B, C, with B one layer below A and C two layers below. In
				// reverse order, [C(parent B), B(parent A), A], all three become roots.
				if (groupDic.TryGetValue(groupInfo.GetParentGroupId(), out var parentItem))
				{
					item.Layer = parentItem.Layer + 1;
					parentItem.Children.Add(item);
				}
				else
					list.Add(item);

				// A repeated group id replaces the earlier entry, so children listed afterwards
				// attach to the last one.
				groupDic[groupId] = item;
			}

			var flatList = new List<PermissionsGroupComboEditorItem>();
			GetFlatList(flatList, list);
			return flatList.ToArray();

			static void GetFlatList(List<PermissionsGroupComboEditorItem> flatList, List<PermissionsGroupComboEditorItem> list)
			{
				foreach (var item in list)
				{
					flatList.Add(item);
					GetFlatList(flatList, item.Children);
				}
			}
		}

		/// <summary>
		/// 画面から、ユーザー情報を取得
		/// </summary>
		private SpaceUser GetUser()
		{
			// アクセスグループを取得
			var groupId = (this.GroupComboEditor.Visibility == Visibility.Visible) ?
							((this.GroupComboEditor.SelectedValue as PermissionsGroupId?) ?? PermissionsGroupId.Default) :
							(this.OriginalGroupId);

			// パスワード
			var pass = (this.IsInitialPass) ? this.PassTextBox.Text : this._orgUser?.LoginPass;
			// ※未設定となった時は初期設定状態をfalseにする
			var isInitialPass = (this.IsInitialPass && !string.IsNullOrEmpty(pass));

			// A new user gets the numeric id 0. The group comes from the combo only when it is
			// visible and otherwise stays the original group, and outside the initial-password
			// state the stored password is sent unchanged.
			return new SpaceUser()
			{
				User = this._orgUser?.User ?? 0,
				LoginId = this.IdTextBox.Text,
				PermissionsGroup = groupId.Value,
				LoginPass = pass,
				IsInitialPass = isInitialPass,
				Name = this.NameTextBox.Text,
				Memo = this.MemoTextBox.Text
			};
		}

		#endregion


		#region 操作関数

		/// <summary>
		/// テキストが変更された
		/// </summary>
		private void TextChanged()
		{
			// Any change, even one that restores the original text, enables OK, and nothing in
			// this window disables it again.
			this.OkButton.IsEnabled = true;
		}

		/// <summary>
		/// OK時処理
		/// </summary>
		private async void OkButtonClick(object sender, RoutedEventArgs e)
		{
			await this.Send();
		}

		/// <summary>
		/// スペースに対して、指定ユーザーを登録（新規）・変更（既存）して設定内容を保存
		/// </summary>
		private async Task Send()
		{
			// UI操作禁止
			using (this._uiLocker.Lock())
			{
				// スペースに対して、指定ユーザーを登録（新規）・変更（既存）
				var user = this.GetUser();
				// The choice between add and update follows IsNew alone, so an existing user is
				// always sent as an update.
				var command = this.IsNew ? ShareSpaceCommand.AddUser : ShareSpaceCommand.UpdateUser;
				var response = await this._apiHelper.RunAsync(command, new ShareSpaceRequest { TargetSpace = this._spaceId.Value, User = user });
				// On failure the method returns with the window still open, and the using block
				// releases the UI lock.
				if (!this._uiGlobal.ProcessResponse(response, this.IsNew ? "ユーザーの登録" : "ユーザーの変更"))
				{
					return;
				}

				// 終了時処理
				await this.InvokeResultFunc(this._spaceId, user);

				// 終了
				this.Close();
			}
		}

		/// <summary>
		/// 終了時処理
		/// </summary>
		private async Task InvokeResultFunc(SpaceId spaceId, SpaceUser user)
		{
			// The callback is optional; it is awaited before Close, so the window stays open until
			// the callback finishes.
			if (this._resultFunc != null)
				await this._resultFunc.Invoke(spaceId, user);
		}

		/// <summary>
		/// キャンセル時処理
		/// </summary>
		private async void CancelButtonClick(object sender, RoutedEventArgs e)
		{
			await this.End();
		}

		/// <summary>
		/// 画面のキーボード押下時処理
		/// </summary>
		private async void WindowKeyDown(object sender, KeyEventArgs e)
		{
			// Only Escape is handled here, and it takes the same End path as the cancel button.
			if (e.Key == Key.Escape)
			{
				e.SetHandled();
				await this.End();
			}
		}

		/// <summary>
		/// 終了処理
		/// </summary>
		private async Task End()
		{
			// 変更済の場合
			if (!this.IsNew && this.OkButton.IsEnabled)
			{
				// The prompt appears only for an existing user with OK enabled; a new user closes
				// without asking. Yes sends, and the window closes only if the send succeeds.
				// Cancel keeps the window open. No closes it and discards the edits.
				var result = this._uiGlobal.ShowMessage("内容が変更されています。変更内容を更新しますか？", "確認", MessageBoxButton.YesNoCancel);
				if (result == MessageBoxResult.Cancel)
					return;
				if (result == MessageBoxResult.Yes)
				{
					await this.Send();
					return;
				}
			}

			// 終了
			this.Close();
		}

		#endregion
	}
}
