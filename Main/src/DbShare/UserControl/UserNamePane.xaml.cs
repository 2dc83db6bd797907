/*
 * Shows the logged-in space user's name as a button. Clicking it opens a menu for user info,
 * password change and auto-login, plus admin mail for the space admin. SetUserInfo stores the
 * space, user, login id and display name and refreshes the button. The constructor calls it with
 * an empty space, so the pane starts disabled showing "ログインなし". Setup must supply the UiGlobal
 * before any menu action runs, because every action uses it. UpdateUserInfo and the user-info
 * dialog callback refresh the label only when the space and user match the current ones.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Main.Data;
using Main.Net;
using UiSupporting;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl; 

/// <summary>
/// スペースへのログイン・ログオフを行うコントロール
/// </summary>
public partial class UserNamePane {
	/// <summary>
	/// Defaults to 4,2,4,2; the constructor binds it to NameButton's own TextMargin.
	/// </summary>
	public static readonly DependencyProperty TextMarginProperty = DependencyProperty.Register(
		nameof(TextMargin),
		typeof(Thickness),
		typeof(UserNamePane),
		new PropertyMetadata(new Thickness(4, 2, 4, 2)));

	/// <summary>
	/// Wraps NameButton and is held around the user-info request.
	/// </summary>
	private readonly UiLocker _uiLocker;

	/// <summary>
	/// Stays null until Setup is called.
	/// </summary>
	private UiGlobal _uiGlobal = null!;

	/// <summary>
	/// このコントロールを表示しているスペースのID
	/// </summary>
	private SpaceId _spaceId;

	/// <summary>
	/// このコントロールに対応するスペースユーザーのID
	/// </summary>
	private SpaceUserId _userId;

	/// <summary>
	/// ログインに用いたログインID
	/// </summary>
	private string? _loginId;

	/// <summary>
	/// このコントロールに対応するスペースユーザーの表示名
	/// </summary>
	private string? _displayName;

	private UserLoginManager UserLoginManager => AppData.UserLoginManager;

	#region プロパティ

	/// <summary>
	/// ユーザーの名前を表示しているテキストの余白を設定します。
	/// </summary>
	public Thickness TextMargin {
		get => (Thickness)GetValue(TextMarginProperty);
		set => SetValue(TextMarginProperty, value);
	}

	#endregion

	#region イベント

	/// <summary>
	/// 自動ログイン設定/解除をメニューで行うと発生します
	/// 呼出したアプリDBでの自動ログイン設定/解除状態更新に用います
	/// </summary>
	public event EventHandler? AutoLoginChanged;

	#endregion

	/// <summary>
	/// このコントロールを操作可能にするためには、最低でも<see cref="Setup"/> メソッドの後に、<see cref="SetUserInfo"/> メソッドを呼ぶ必要があります。
	/// </summary>
	public UserNamePane() {
		InitializeComponent();

		_uiLocker = new UiLocker(NameButton);

		// テキストの余白を紐づける
		NameButton.SetBinding(TextButton.TextMarginProperty,
			new Binding {
				Source = this,
				Path = new PropertyPath(nameof(TextMargin)),
			});

		// Puts the pane in the logged-out state before the click handler is attached.
		SetUserInfo(SpaceId.Empty, null);

		NameButton.Click += NameButtonClick;
	}

	/// <summary>
	/// このコントロールを操作可能にします
	/// </summary>
	public void Setup(UiGlobal uiGlobal) {
		_uiGlobal = uiGlobal;
	}

	/// <summary>
	/// ログインユーザーの名前ボタンをクリックした時に、情報表示メニューを表示します。
	/// </summary>
	private void NameButtonClick(object sender, EventArgs e) {
		// With an empty space there is nothing to show.
		if (_spaceId.IsEmpty) {
			return;
		}

		// スペース管理者メールの表示
		// スペース管理者(Admin)のみこのアイテムを追加する
		var adminItem = _userId == SpaceUserId.SpaceAdmin ?
			MenuMaker.Leaf("スペース管理者メールの表示", ShowAdminEmail) : null;

		// IsAutoLogin is passed as a method rather than a value, so the check mark comes from
		// UserLoginManager instead of a stored flag.
		new[] {
			// ユーザー情報・パスワード変更
			MenuMaker.Leaf("ユーザー情報", OpenUserDescriptionWindow),
			MenuMaker.Leaf("パスワード変更", OpenPasswordChangeWindow),

			// 自動ログイン解除
			MenuMaker.Leaf("自動ログイン", SwitchAutoLogin, isChecked: IsAutoLogin),

			// スペース管理者メールの表示
			adminItem,
		}.ContextMenu().IsOpen = true;
	}

	private void ShowAdminEmail() {
		var window = new AdminUserMailWindow(_uiGlobal, _spaceId, _userId) {
			Owner = ControlUtility.FindWindow(this),
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
		};
		window.ShowDialog();
	}

	/// <summary>
	/// ログインユーザーのパスワードを変更するウィンドウを開きます。
	/// </summary>
	private void OpenPasswordChangeWindow() {
		// The null-forgiving operators rely on SetUserInfo having been called with real user info.
		var passwordChangeWindow = new PasswordChangeWindow(_uiGlobal, _spaceId, _userId, _loginId!, _displayName!);

		// ウィンドウの位置を設定する
		// 今後のためにこのメソッドを作成した
		SetWindowLocation(passwordChangeWindow);

		// After a successful change the application quits, so the user must sign in again with the
		// new password.
		if (passwordChangeWindow.ShowDialog() == true) {
			// パスワード変更完了だった時、再ログインのために終了する
			_uiGlobal.ShowMessage(
				"パスワードを変更しました。Brirarel を再起動して下さい。",
				"パスワード変更",
				MessageBoxButton.OK);
			_uiGlobal.MainWindow.Quit(false);
		}
	}

	/// <summary>
	/// 自動ログインを有効か無効にします。
	/// </summary>
	private void SwitchAutoLogin() {

		// 自動ログイン解除
		// 一括でログインのチェックを切り替えるため
		// スペースIDを利用
		if (IsAutoLogin()) {
			// ユーザーIDとパスワードの保存データを削除する
			UserLoginManager.ClearAutoLogin(_spaceId);

			_uiGlobal.ShowMessage(
				"自動ログインを解除しました。",
				null,
				MessageBoxButton.OK);
		} else {
			// 自動ログインを有効にする
			if (UserLoginManager.SetAutoLoginOn(_spaceId)) {
				// 自動ログインを有効にしました。
				_uiGlobal.ShowMessage(
					"自動ログインを有効にしました。",
					null,
					MessageBoxButton.OK);
			} else {
				// 自動ログインを有効に出来なかった
				_uiGlobal.ShowMessage(
					"自動ログインを有効に出来ませんでした。",
					null,
					MessageBoxButton.OK);
				// Returning here skips AutoLoginChanged, so the caller is notified only when the
				// state actually changed.
				return;
			}
		}

		// 呼出し側の、自動ログイン設定/解除状態を更新する
		AutoLoginChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Auto-login state is kept per space, not per user.
	/// </summary>
	private bool IsAutoLogin() {
		return UserLoginManager.IsAutoLogin(_spaceId);
	}

	/// <summary>
	/// ログインユーザーの情報を表示するウィンドウを開きます。
	/// </summary>
	private async void OpenUserDescriptionWindow() {
		if (_spaceId.IsEmpty) {
			return;
		}

		var api = new ShareSpaceApiHelper(new NetHelper());
		ShareSpaceResponse targetResponse;
		// The lock is released when the await finishes, including when the call throws, before the
		// response is handled.
		using (_uiLocker.Lock()) {
			targetResponse = await api.RunAsync("GetUsersInfo", new() {
				TargetSpace = _spaceId.Value,
				User = new SpaceUser { User = _userId.Value },
			});
		}
		// A failed response ends here; ProcessResponse gets the dialog title as context.
		if (!_uiGlobal.ProcessResponse(targetResponse, "ユーザー情報")) {
			return;
		}

		// Null-conditional access makes a missing Users or AliveUsers end in the not-found message
		// below.
		var user = targetResponse.Users?.AliveUsers?.FirstOrDefault(u => u.GetUserId() == _userId);
		if (user == null) {
			// 見つからなかった。たまたない場合はないとは思うけれど。
			_uiGlobal.ShowMessage("ユーザ情報が見つかりません。",
				"ユーザー情報", MessageBoxButton.OK);
			return;
		}

		// Users is non-null here because the user was found in it.
		var groups = targetResponse.Users!.AllGroups;
		var window = new UserDescriptionWindow(
			_uiGlobal, _spaceId, user, false, groups, UserDescriptionResultFunc);

		// ウィンドウの位置を設定する
		// 今後のためにこのメソッドを作成した
		SetWindowLocation(window);

		window.ShowDialog();
	}

	/// <summary>
	/// ウィンドウの位置を設定する
	/// メインウィンドウからの位置となる
	/// 今後のためにこのメソッドを作成した
	/// </summary>
	/// <param name="window"></param>
	private void SetWindowLocation(Window window) {
		// ログインウィンドウと、パスワード変更ウィンドウを
		// 同じ場所で表示するために利用
		var parentWindow = ControlUtility.FindWindow(this);
		if (parentWindow != null) {
			window.Owner = parentWindow;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
	}

	/// <summary>
	/// Runs synchronously and returns a completed task.
	/// </summary>
	private Task UserDescriptionResultFunc(SpaceId spaceId, SpaceUser? user) {

		// ユーザー情報ダイアログで更新成功時は
		// このフック関数が呼ばれ
		// SpaceUser が返ります
		if (user != null) {
			var userId = user.GetUserId();

			// SpaceUserId が空でない事を確認する
			if (!userId.IsEmpty) {

				// ユーザー情報を保存する
				UserLoginManager.UpdateUserInfo(spaceId, user);

				// 保存したユーザー情報がログインしているスペースの
				// ユーザーと同じ場合、ラベル表示を更新する
				if (spaceId == _spaceId && _userId == userId) {
					// Only the label and the stored display name change; the ids and login id stay
					// as they were.
					UpdateControls(true, user.GetDisplayName());
				}
			}
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// 指定されたユーザーのユーザー情報を更新する
	/// 指定されたユーザーと、現在ログインしているユーザーが
	/// 同じ場合は true が返る
	/// </summary>
	public bool UpdateUserInfo(SpaceId spaceId, UserInfoResult? userInfo) {
		if (spaceId.IsEmpty) {
			return false;
		}

		if (userInfo == null) {
			return false;
		}

		// Replaces all stored state, including the login id, only for the same space and user;
		// otherwise the pane is left untouched.
		if (spaceId == _spaceId && _userId == userInfo.GetUserId()) {
			SetUserInfo(spaceId, userInfo);
			return true;
		}

		return false;
	}

	/// <summary>
	/// スペースに対応するユーザー情報を登録し、コントロールの表示を変更します。
	/// </summary>
	public void SetUserInfo(SpaceId spaceId, UserInfoResult? userInfo) {
		_spaceId = spaceId;
		// No user info leaves an empty user id, which fails the admin and user-match checks
		// elsewhere.
		_userId = userInfo?.GetUserId() ?? SpaceUserId.Empty;
		_loginId = userInfo?.LoginId;
		UpdateControls(userInfo != null, userInfo?.GetDisplayName());
	}

	private void UpdateControls(bool isLoggedIn, string? displayName) {
		_displayName = displayName;
		// The button is disabled when logged out, so the menu cannot open.
		NameButton.IsEnabled = isLoggedIn;
		NameButton.Text = isLoggedIn ? displayName! : "ログインなし";
		NameButton.Foreground = isLoggedIn ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Silver;
	}
}
