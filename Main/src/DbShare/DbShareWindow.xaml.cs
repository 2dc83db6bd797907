/*
 * Either uploads the currently open database into a chosen share space or lets the user pick a
 * shared database to open, depending on the Mode given to the constructor. The constructor wires
 * controls and subscribes to ShareDbManagement's ResultReceived and ErrorOccurred events, and the
 * Loaded handler then fetches space information from the server. Each ResultReceived refreshes the
 * view model and may select the first space; selecting a space fills the database grid through
 * SpaceNameComboEditorSelectionChanged. The per-space login state from UserLoginManager decides
 * whether the share and open buttons are enabled and the info panel is shown. Server calls are
 * awaited inside LockUi, which blocks BaseGrid until the returned disposable is released.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Main.DbShare.UserControl;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare
{
    ///------------------------------------------------------------------------------
    /// <summary>
    /// 共有DB管理ウインドウ
    /// </summary>
    public partial class DbShareWindow
    {
        // ------------------------------------------------------------------------
        // メンバ変数

        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Fixed at construction; it decides the title, which controls are visible, and whether a
        /// double-click on the grid opens a database.
        /// </summary>
        private readonly Mode _mode;
        /// <summary>
        /// Holds the server calls and raises the result and error events handled below; it is
        /// created per window.
        /// </summary>
        private readonly ShareDbManagement _management;

        /// <summary>
        /// Taken once in the constructor. UpdateUserLoginPane moves its CurrentSpaceId so that the
        /// login pane always edits the entry of the selected space.
        /// </summary>
        private readonly UserLoginDataSet _userLoginDataSet;

        /// <summary>
        /// Built over BaseGrid and this window; every LockUi call returns a lock from it.
        /// </summary>
        private readonly UiLocker _uiLocker;

        /// <summary>
        /// View model bound to the space combo box. It holds the share space items and their
        /// database records and is refreshed on every ResultReceived.
        /// </summary>
        private readonly ShareSpaceInfoViewModel _model = new ShareSpaceInfoViewModel();

        /// <summary>
        /// このパソコンの端末ID
        /// 
        /// 後で、なるべく遅くセットする
        /// </summary>
        private TerminalId _thisTerminalId;

        // ========================================================================
        // プロパティ

        private IDatabase Db => _uiGlobal.Db;

        /// <summary>
        /// Only meaningful when _uiGlobal.HasContainer is true, which ShareButtonClick checks
        /// before uploading Main.Db.
        /// </summary>
        private Data.MainContainer Main => _uiGlobal.Container<Data.MainContainer>();

        private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);

        private UserLoginManager UserLoginManager => Data.AppData.UserLoginManager;

        /// <summary>
        /// 実行モード
        /// </summary>
        public enum Mode
        {
            ShareDb, // 共有する
            OpenDb // 開く
        }

        /// <summary>
        /// ウィンドウを生成。
        /// </summary>
        /// <param name="uiGlobal">UIグローバル関数群</param>
        /// <param name="mode">実行モード</param>
        public DbShareWindow(UiGlobal uiGlobal, Mode mode)
        {
            // Must run first so that the named controls used below exist before handlers and
            // values are set on them.
            InitializeComponent();

            // 引数をローカル変数へ
            _uiGlobal = uiGlobal;
            _mode = mode;

            _management = new ShareDbManagement(uiGlobal);

            // 現在の設定状態を取得する
            _userLoginDataSet = UserLoginManager.GetUserLoginDataSet();

            // Only the Loaded handler, the upload, the open and the login run under this locker,
            // through LockUi.
            _uiLocker = new UiLocker(BaseGrid, null, this);

            // Subscribed before Loaded fires, so the result of the first GetInfo call in
            // Initialize can reach ResultReceived.
            _management.ResultReceived += ResultReceived;
            _management.ErrorOccurred += ErrorOccurred;

            Title = GetTitle(mode);

            // リンク設定
            UsageHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.share-help.example/_share/"));

            // ユーザーネーム・ペイン設定
            UserNamePane.Setup(uiGlobal);

            // 共有スペースの項目リストをセット
            SpaceNameComboEditor.DataContext = _model;
            // Attached after the DataContext is set, so the grid and login pane follow every later
            // selection change.
            SpaceNameComboEditor.SelectionChanged += SpaceNameComboEditorSelectionChanged;

            // ウインドウの初期値をセット
            if (uiGlobal.HasContainer)
                DbNameTextBox.Text = ShareSpaceWindow.GetDefaultDbName(_management) ?? "";

            // 共有デーベースの項目リストをセット
            ShareSpaceWindow.SetupDataGrid(DbDataGrid);
            // The grid shares its record layout with ShareSpaceWindow, so both windows show
            // database records the same way.
            ShareSpaceWindow.SetupDbFieldsLayout(DbDataGrid.FieldLayouts);
            DbDataGrid.MouseDoubleClick += DbDataGridMouseDoubleClick;

            // ヘルプ呼び出し
            SpaceInfoTimeHelpLink.SetHelp("無料スペースには1ヶ月間に接続出来る時間の制限があります。" +
                "\n\n接続時間は各パソコンで共有データベースを開いている時間の合計です。" +
                "\nPC-A で 10時間、PC-B で 20時間だと 10+20=30 時間と計算されます。" +
                "\n\nカウントの精度は秒単位ですが、1回の接続当たりの最低時間(=1時間)が" +
                "\nあります。翌月になると接続時間はリセットされます。");

            // Hides the info panel and clears its text until a space is selected and the user is
            // logged in.
            UpdateSpaceInfo(false, null);

            LoginPane.KeyDown += LoginPaneKeyDown;

            LoginButton.Click += LoginButtonClick;

            PasswordLostHelpLink.SetAction(ShowPasswordLostWindow);

            // In ShareDb mode the Open button is hidden and row selection is turned off, so the
            // grid only lists databases. In OpenDb mode the whole share panel is hidden. Any other
            // value throws.
            switch (mode) {
                case Mode.ShareDb:
                    // 入力したDB名で共有

                    // 説明文
                    DescriptionTextBlock.Text = "データベース名を決めて、[共有する] ボタンをクリックして下さい。";

                    // 実行ボタンを変更
                    OpenButton.Visibility = Visibility.Collapsed;

                    // 共有デーベースは選択できない
                    DbDataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.None;

                    break;
                case Mode.OpenDb:
                    // 共有DB一覧から選択して開く

                    // 説明文
                    DescriptionTextBlock.Text = "開きたいデータベースを選択して、[開く] ボタンをクリックして下さい。";

                    // 共有パネルは見えない
                    ShareGrid.Visibility = Visibility.Collapsed;

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }

            // ボタンのクリック処理を追加。
            ShareButton.Click += ShareButtonClick;
            // Both handlers are attached in either mode. A hidden button cannot be clicked, so
            // only the button for the current mode is used.
            OpenButton.Click += OpenButtonClick;

            // ウィンドウロード時
            Loaded += WindowLoaded;
        }


        /// <summary>
        /// Uses the same mode mapping as the constructor's switch, and also throws for an unknown
        /// value.
        /// </summary>
        private static string GetTitle(Mode mode)
        {
            switch (mode) {
                case Mode.ShareDb:
                    return "DBを共有する";

                case Mode.OpenDb:
                    return "共有DBを開く";

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Initialize runs under the UI lock, and a false result closes the window from inside the
        /// lock. The finally block hides the initializing message even when Initialize throws.
        /// </summary>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            try {
                using (LockUi()) {
                    // 初期化処理
                    if (!await Initialize())
                        Close();
                }
            } finally {
                // 初期化中のメッセージパネルを隠す。
                InitializingMsgPane.IsShown = false;
            }
        }

        /// <summary>
        /// ウィンドウを初期化。
        /// </summary>
        /// <returns>初期化に成功したか</returns>
        private async Task<bool> Initialize()
        {
            // If the window is closed while the request is awaited, IsLoaded is false and
            // initialization stops. A null response also counts as failure, and the window then
            // closes.
            var response = await _management.GetInfo(true);
            if (!IsLoaded)
                return false;
            if (response == null)
                return false;

            // この時点で、あとセットしておく
            UpdateThisTerminalId();

            // A null Result, null ShareSpaces or an empty list all take this branch. With a null
            // Result, `?.Any()` is null, `!null` stays null and `?? true` gives true; an empty
            // list gives `!false`, which is true.
            if (!response.Result?.ShareSpaces?.Any() ?? true) {
                // 共有スペースがない場合

                switch (_mode) {
                    // A cancelled free-space dialog returns false and closes this window. A
                    // confirmed one continues with no second GetInfo call.
                    case Mode.ShareDb:
                        // 共有スペースを追加する

                        if (!ShowDbShareFreeSpaceWindow())
                            return false;
                        // ここであらためて共有スペースを取得しない(=この画面ではまだ一度しか取得しないようにする)
                        break;

                    // Returns false only when no PC token can be fetched; the token dialog's own
                    // result is ignored. The second GetInfo then decides whether the window stays
                    // open. The switch has no default case, so any other mode falls through to
                    // return true.
                    case Mode.OpenDb:
                        if (!await ShowDbSharePcTokenWindow())
                            return false;

                        // 共有スペースを取得
                        // ディテールを取得しないといけない
                        var sInfo = await _management.GetInfo(true);
                        return sInfo?.HasShareSpace() ?? false;
                }
            } else
                // 有料スペースはすぐに参加する
                // また、トークン画面を目に触れさせないようにする
                await _management.AutoJoinWhenPaidSpace(response.Result, _thisTerminalId);

            return true;
        }

        /// <summary>
        /// True only when the dialog's DialogResult is true; cancel or close gives false.
        /// </summary>
        private bool ShowDbShareFreeSpaceWindow()
        {
            var win = new DbShareFreeSpaceWindow(_uiGlobal, _management) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            return win.ShowDialog() == true;
        }

        private async Task<bool> ShowDbSharePcTokenWindow()
        {
            var pcToken = await _management.GetPcTokenItem(_thisTerminalId, false);
            if (pcToken == null)
                return false;

            var win = new DbSharePcTokenWindow(_uiGlobal, _management, _thisTerminalId, pcToken, true) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.ShowDialog();

            return true;
        }

        /// <summary>
        /// Fills the id only while it is empty, so the first non-empty value read is kept. It is
        /// called from Initialize and ResultReceived so that the id is read as late as possible.
        /// </summary>
        private void UpdateThisTerminalId()
        {
            if (_thisTerminalId.IsEmpty)
                _thisTerminalId = Data.AppData.GetTermData().Terminal;
        }

        /// <summary>
        /// Rebuilds the model from the received spaces and expired info and then refreshes the user
        /// pane and login pane. A null Result passes nulls to the model.
        /// </summary>
        private void ResultReceived(object sender, ShareSpaceResultEventArgs e)
        {
            UpdateThisTerminalId();

            var shareSpaces = e.Result?.ShareSpaces;
            var expiredInfo = e.Result?.ExpiredInfo;
            _model.Update(shareSpaces, expiredInfo, null, _thisTerminalId);

            // Selects the first space only when nothing is selected yet, so a refresh keeps the
            // user's current choice.
            if (GetSelectedSpaceId().IsEmpty) {
                // まだセレクト選択出来ていなかったら、指定する
                var items = _model.ShareSpaceInfoItems;
                if (items.Count > 0)
                    SpaceNameComboEditor.SelectedValue = items[0].SpaceId;
            }

            var shareSpaceInfoItem = GetSelectedSpaceInfo();

            UpdateUserControlGroup(shareSpaceInfoItem);
            UpdateUserLoginPane(shareSpaceInfoItem);
        }

        private void ErrorOccurred(object sender, MessageEventArgs e)
        {
            // Queues the message on the dispatcher, so the event can be raised off the UI thread
            // and its raiser is not blocked by the modal message.
            Dispatcher.BeginInvoke((System.Action)(() => MainWindow.ShowMessage(_uiGlobal, e.Message, Title, this, e.ResponseOption)));
        }

        /// <summary>
        /// A missing item gives an empty array, so the grid shows no rows instead of the records of
        /// the previously selected space.
        /// </summary>
        private void SpaceNameComboEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var shareSpaceInfoItem = GetSelectedSpaceInfo();
            if (shareSpaceInfoItem == null)
                DbDataGrid.DataSource = new ShareDbInfoViewRecord[0];
            else
                DbDataGrid.DataSource = shareSpaceInfoItem.DbInfoRecords;

            UpdateUserControlGroup(shareSpaceInfoItem);
            UpdateUserLoginPane(shareSpaceInfoItem);
        }

        /// <summary>
        /// Checks run in this order: a space is selected, the logged-in user may add a database
        /// there, a database is open, it is not already shared, it is not empty, this PC has joined
        /// the space, and a name is given. The first failing check shows a message and stops.
        /// </summary>
        private async void ShareButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceId = GetSelectedSpaceId();
            if (spaceId.IsEmpty) {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            if (!GetSpacePermissions(spaceId).DbAdd) {
                _uiGlobal.ShowNotPermittedMessage("DBを共有する");
                return;
            }

            if (!_uiGlobal.HasContainer) {
                _uiGlobal.ShowMessage(
                    "この操作を行うには、まず共有したいデータベースを開いてください。\n尚、デモデータの共有も可能です。"
                    , "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            if (Db.IsShare()) {
                // 既に共有DBの場合

                _uiGlobal.ShowMessage("現在開いているデータベースは既に共有しています。",
                    "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            // An Age of zero or below is treated as an empty database.
            if (Db.Age <= 0) {
                _uiGlobal.ShowMessage("現在開いているデータベースは内容が空です。",
                    "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            // このパソコンは共有スペースに参加しているかを確認
            if (_model.GetShareSpaceInfoItem(spaceId)?.GeTerminalInfo(_thisTerminalId) == null) {
                _uiGlobal.ShowMessage("このパソコンは指定の共有スペースに参加していません。まず、共有スペースに参加してください。",
                    "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            var dbName = DbNameTextBox.Text;
            // Only null or empty is rejected; a name of spaces passes.
            if (string.IsNullOrEmpty(dbName)) {
                _uiGlobal.ShowMessage(
                    "データベース名を指定して下さい。",
                    "DBを共有する",
                    MessageBoxButton.OK, null);
                return;
            }

            // Declared outside the using so it outlives the lock. The lock is released before the
            // confirmation and before OpenShareDb, which takes its own lock.
            DbId dbId;
            using (LockUi()) {
                // 現在のDBを共有する
                var response = await _management.UploadDb(Main.Db, Main.GetShareSettings(true),
                    Main.GetBinaryDataInfo(), spaceId, dbName);
                // A null response means the upload did not complete; the method returns and leaves
                // the window open.
                if (response == null)
                    return;

                dbId = DbId.Get(response.TargetDb);
            }

            if (_uiGlobal.ShowMessage("共有したデータベースを開きますか？", "共有DBのオープン",
                    MessageBoxButton.YesNo, null) == MessageBoxResult.Yes)
                OpenShareDb(dbId);

            // The window closes whether or not the user chose to open the shared database.
            Close();
        }

        /// <summary>
        /// Does nothing in ShareDb mode, because selection is turned off there.
        /// </summary>
        private void DbDataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 共有データベースがダブル・クリックされた場合は、開くと同じ動作をする。
            if (_mode == Mode.ShareDb) 
                return;
            // Finds the record under the mouse from OriginalSource. A double-click on a header or
            // on empty space gives null and is ignored.
            var record = DataGridUtility.GetDataRecord(DataGridUtility.GetDataRecordPresenter(e.OriginalSource));
            if ((record == null) || !(record.DataItem is ShareDbInfoViewRecord viewRecord))
                return;
            OpenShareDb(viewRecord.DbId);
        }

        private void OpenButtonClick(object sender, RoutedEventArgs e)
        {
            if (DbDataGrid.Records.Count == 0) {
                _uiGlobal.ShowMessage("共有データベースがありません。まず、データベースを共有して下さい。",
                    "共有DBを開く",
                    MessageBoxButton.OK, null);
                return;
            }

            // Uses the grid's active record, so a database must have been clicked before pressing
            // Open.
            var record = GetSelectedDbRecord();
            if (record == null) {
                _uiGlobal.ShowMessage("開きたいデータベースを選択して下さい。",
                    "共有DBを開く",
                    MessageBoxButton.OK, null);
                return;
            }

            OpenShareDb(record.DbId);
        }

        /// <summary>
        /// 共有データベースを開く。
        /// </summary>
        private void OpenShareDb(DbId dbId)
        {
            // Permission is checked against the currently selected space and the opening user's
            // rights on that database.
            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, dbId, DbPermissionType.Open)) {
                _uiGlobal.ShowNotPermittedMessage("DBを開く");
                return;
            }

            // The window closes only when MainWindow reports that the file was opened.
            using (LockUi()) {
                var f = ShareDbInfo.GetStartUpFilePath(dbId, null);
                if (MainWindow.OpenDbFile(f))
                    Close();
            }
        }

        /// <summary>
        /// Stores what is typed in the pane into the entry of the previous space before switching
        /// CurrentSpaceId, then loads the new space's entry. Swapping these steps would overwrite
        /// the new space's entry with the old input.
        /// </summary>
        private void UpdateUserLoginPane(ShareSpaceInfoItem shareSpaceInfoItem)
        {
            // 上で取得した内容を登録みデータに保存。
            LoginPane.GetContent(_userLoginDataSet.GetCurrentContent());

            var spaceId = GetSelectedSpaceId();
            _userLoginDataSet.CurrentSpaceId = spaceId;
            LoginPane.SetContent(_userLoginDataSet.GetCurrentContent());

            var isLoginSuccess = UserLoginManager.IsLoginSuccess(spaceId);

            // 各ペイン表示設定
            LoginBorder.Visibility = spaceId.IsEmpty | isLoginSuccess ? Visibility.Collapsed : Visibility.Visible;
            // The login border shows only when a space is selected and the user is not logged in.
            // The buttons and info panel are enabled only when a space is selected and the user is
            // logged in. With no space selected, both are hidden or disabled.
            var isEnabled = !spaceId.IsEmpty & isLoginSuccess;
            ShareButton.IsEnabled = isEnabled;
            OpenButton.IsEnabled = isEnabled;

            // 情報
            UpdateSpaceInfo(isEnabled, shareSpaceInfoItem);
        }


        //
        // 情報パネル
        //

        private void UpdateSpaceInfo(bool isEnabled, ShareSpaceInfoItem shareSpaceInfoItem)
        {
            SpaceInfoPanel.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;

            SetSpaceInfo(SpaceInfoTextBlock, SpaceInfoTimeHelpLink, shareSpaceInfoItem);
        }

        /// <summary>
        /// Example: 2 DBs out of a maximum of 5 and 1200 records out of 10000 give "2/5 DB、"
        /// followed by the two record counts formatted with ToCommaString. A time limit below
        /// int.MaxValue appends "、used/limit 時間/月" and shows the help link; int.MaxValue means no
        /// limit is shown.
        /// </summary>
        private static void SetSpaceInfo(System.Windows.Controls.TextBlock infoTextBlock,
            UiSupporting.UserControls.HelpLink timeHelpLink, ShareSpaceInfoItem shareSpaceInfoItem)
        {
            // Hidden first, so the link appears only when the time part is appended below.
            timeHelpLink.Visibility = Visibility.Collapsed;

            if (shareSpaceInfoItem == null) {
                infoTextBlock.Text = "";
                return;
            }

            var s = new System.Text.StringBuilder();
            var shareDbInfoRecords = shareSpaceInfoItem.DbInfoRecords;
            var dbCount = shareDbInfoRecords.Count;
            // The record total is the sum of GetRecordCount over every database in the space.
            var recordCount = shareDbInfoRecords.Sum(r => r.GetRecordCount());
            s.Append(
                $"{dbCount}/{shareSpaceInfoItem.SpaceDbsMax} DB、" +
                $"{recordCount.ToCommaString()}/{shareSpaceInfoItem.SpaceRecordsMax.ToCommaString()} レコード");
            if (shareSpaceInfoItem.SpaceAccessTimeLimitHours < int.MaxValue) {
                s.Append($"、{shareSpaceInfoItem.SpaceAccessTimeHours}/{shareSpaceInfoItem.SpaceAccessTimeLimitHours} 時間/月");
                timeHelpLink.Visibility = Visibility.Visible;
            }

            infoTextBlock.Text = s.ToString();
        }


        //
        // User Control
        //

        private void UpdateUserControlGroup(ShareSpaceInfoItem shareSpaceInfoItem)
        {
            // A null item maps to SpaceId.Empty.
            var spaceId = shareSpaceInfoItem?.SpaceId ?? SpaceId.Empty;
            UpdateLoginUserInfo(spaceId);
        }

        private void UpdateLoginUserInfo(SpaceId spaceId)
        {
            var userInfo = UserLoginManager.GetLoginUserInfo(spaceId);
            UserNamePane.SetUserInfo(spaceId, userInfo);
            // The name pane is shown only when a login user exists for the space.
            UserNamePane.Visibility = userInfo != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private SpaceId GetSelectedSpaceId()
        {
            // Any SelectedValue that is not a SpaceId, including null, gives SpaceId.Empty.
            return SpaceNameComboEditor.SelectedValue is SpaceId id ? id : SpaceId.Empty;
        }

        private ShareSpaceInfoItem GetSelectedSpaceInfo()
        {
            var spaceId = GetSelectedSpaceId();
            return _model.GetShareSpaceInfoItem(spaceId);
        }

        private ShareDbInfoViewRecord GetSelectedDbRecord()
        {
            // Marks the active record as selected so that the row the open acts on is highlighted.
            var r = DbDataGrid.ActiveRecord as DataRecord;
            if (!(r?.DataItem is ShareDbInfoViewRecord viewRecord))
                return null;
            r.IsSelected = true;
            return viewRecord;
        }

        private async void LoginPaneKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                await UserLogin();
        }

        private async void LoginButtonClick(object sender, RoutedEventArgs e)
        {
            await UserLogin();
        }

        /// <summary>
        /// Runs the server check under the UI lock and records a successful login. A user with an
        /// initial password must change it first, and the check then repeats.
        /// </summary>
        private async Task UserLogin()
        {
            UserLoginResult result;
            using (LockUi()) {
                var dataContent = _userLoginDataSet.GetCurrentContent();
                LoginPane.GetContent(dataContent);

                var spaceId = GetSelectedSpaceId();

                // Repeats only after an initial password change. A null result or Ok not true
                // breaks out to the error report after the lock is released.
                for (;;) {
                    result = await _management.UserLoginCheck(spaceId, dataContent.Content);
                    if (result?.Ok != true)
                        break;

                    if (result.IsInitialPass) {
                        // If the password change is declined or fails, the method returns without
                        // showing a message.
                        if (!UserLoginManager.ChangeInitialPassword(_uiGlobal, result, dataContent.Content, this))
                            return;
                        // Puts the changed credentials back into the pane before the next check
                        // uses them.
                        LoginPane.SetContent(dataContent);
                        continue;
                    }

                    // Saves the login and its space permissions, then refreshes the panes so the
                    // buttons reflect the new login state.
                    UserLoginManager.AddSuccessLogin(dataContent.Content, result.User, result.Permissions?.Space);

                    UserLoginManager.UpdateAndSaveContent(dataContent);

                    var siInfo = GetSelectedSpaceInfo();
                    UpdateUserLoginPane(siInfo);
                    UpdateUserControlGroup(siInfo);

                    if (dataContent.AutoLogin)
                        UserLoginManager.ShowAutoLoginOnMessage(_uiGlobal, this);

                    return;
                }
            }

            // A null result shows nothing here. A failed check shows its message and focuses the
            // field named by ErrorType.
            if (result != null) {
                _uiGlobal.ShowMessage(result.ErrorMsg, "ログイン",
                    MessageBoxButton.OK, null);
                LoginPane.SetFocus(result.ErrorType);
            }
        }

        private void ShowPasswordLostWindow()
        {
            var spaceId = GetSelectedSpaceId();
            _management.ShowPasswordLostWindow(spaceId, this);
        }

        /// <summary>
        /// Both permission helpers read the logged-in user's holder for the given space.
        /// </summary>
        private SpacePermissionsHolder GetSpacePermissions(SpaceId spaceId)
        {
            return UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId);
        }

        private bool GetSpaceDbPermissions(SpaceId spaceId, DbId dbId, DbPermissionType type)
        {
            return UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId).GetDbPermission(type, dbId);
        }

        /// <summary>
        /// UI を抑制する IDispose を返す
        /// </summary>
        /// <returns></returns>
        private IDisposable LockUi()
        {
            // Dispose the returned object to release the lock; the callers above do this with
            // using.
            return _uiLocker.Lock();
        }
    }
}
