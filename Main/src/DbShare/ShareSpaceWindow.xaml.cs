/*
 * Runs the shared-space management window. A combo box selects a space, and two grids list that
 * space's shared databases and member PCs. The window also covers the space's user-control and
 * login features. Every server call goes through one ShareDbManagement instance; fresh data comes
 * back through its ResultReceived event, which rebuilds the view model and refreshes every pane,
 * and errors come back through ErrorOccurred. On Loaded the window runs Initialize under a UI lock
 * and closes if that fails; otherwise it runs the optional startup Command. Each user action first
 * checks the selected space and the logged-in user's permissions from UserLoginManager before it
 * prompts or sends a request.
 */
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Controls.Editors;
using Infragistics.Windows.DataPresenter;
using Main.Data;
using Main.DbHistory;
using Main.DbShare.Permissions;
using Main.DbShare.UserControl;
using Main.MainPanes.Start;
using Main.Resident;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.Buttons;
using UiSupporting.DataGrid;
using UiSupporting.Dialogs;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare
{
    public partial class ShareSpaceWindow
    {
        /// <summary>
        /// Optional request passed to the constructor; ProcessCommand acts on each property whose
        /// DbId is not empty once initialization has succeeded.
        /// </summary>
        public class Command
        {
            public DbId ActivateDb { get; set; }
            public DbId RenameDb { get; set; }
            public DbId DeleteDb { get; set; }
        }

        /// <summary>
        /// Describes what ActiveControls should select after a refresh; any empty ID means that
        /// part of the selection is left alone.
        /// </summary>
        private class ActiveInfo
        {
            public SpaceId SpaceId { get; set; }
            public DbId DbId { get; set; }
            public TerminalId TerminalId { get; set; }
        }

        /// <summary>
        /// Suffix that GetSimpleDbName strips; GetDefaultDbName appends a space plus the same text,
        /// so a default name round-trips back to the bare name.
        /// </summary>
        private const string ShareDbNameSuffix = "(共有)";

        #region プロパティ
        private readonly UiGlobal _uiGlobal;
        private readonly ShareDbManagement _management;
        /// <summary>
        /// May be null, in which case ProcessCommand returns at once.
        /// </summary>
        private readonly Command _command;
        /// <summary>
        /// Holds the login form content per space; UpdateUserLoginPane moves CurrentSpaceId so each
        /// space keeps its own typed ID and password.
        /// </summary>
        private readonly UserLoginDataSet _userLoginDataSet;
        /// <summary>
        /// Locks BaseGrid while awaited server work runs; LockUi hands out the disposable lock used
        /// in the using blocks below.
        /// </summary>
        private readonly UiLocker _uiLocker;

        /// <summary>
        /// The database open in the main container; only meaningful when _uiGlobal.HasContainer is
        /// true, which DbAddButtonClick checks before touching it.
        /// </summary>
        private IDatabase Db => _uiGlobal.Db;
        private MainContainer Main => _uiGlobal.Container<MainContainer>();
        private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);
        private UserLoginManager UserLoginManager => AppData.UserLoginManager;

        /// <summary>
        /// Filled lazily by UpdateThisTerminalId and never changed afterwards; stays empty until
        /// Initialize or the first ResultReceived runs.
        /// </summary>
        private TerminalId _thisTerminalId;
        /// <summary>
        /// Null until a server response names this PC; ResultReceived compares against it to detect
        /// a rename, and RenameThisPcName offers it as the default.
        /// </summary>
        private string _thisTerminalName;
        #endregion

        /// <summary>
        /// View model for all spaces; the combo box binds to it, and ResultReceived replaces its
        /// contents on every response.
        /// </summary>
        private readonly ShareSpaceInfoViewModel _model = new ShareSpaceInfoViewModel();
        /// <summary>
        /// Cache of PRO terminals from the latest response that carried the list; a response
        /// without the list keeps the previous entries. PcAddButtonClick builds its candidate list
        /// from it.
        /// </summary>
        private readonly System.Collections.Generic.List<TerminalProperty> _proTerminalList = new System.Collections.Generic.List<TerminalProperty>();

        /// <summary>
        /// Only wires controls and handlers; no server call happens here. The management events are
        /// subscribed before WindowLoaded makes the first request, so that first response reaches
        /// ResultReceived.
        /// </summary>
        public ShareSpaceWindow(UiGlobal uiGlobal, Command command = null)
        {
            //--------------------------------------------------------------------------------
            // 初期化
            //--------------------------------------------------------------------------------
            InitializeComponent();

            //--------------------------------------------------------------------------------
            // プロパティ
            //--------------------------------------------------------------------------------
            _uiGlobal = uiGlobal;
            // One management instance per window, shared with the child dialogs that receive it,
            // so their results also arrive through this window's handlers.
            _management = new ShareDbManagement(uiGlobal);
            _command = command;
            // Taken once here; later code reads and writes its per-space content instead of asking
            // the manager again.
            _userLoginDataSet = UserLoginManager.GetUserLoginDataSet();
            _uiLocker = new UiLocker(BaseGrid, null, this);

            //--------------------------------------------------------------------------------
            // データ受信時
            //--------------------------------------------------------------------------------
            _management.ResultReceived += ResultReceived;
            // Errors are not returned to callers as exceptions; callers see a null response and
            // simply stop.
            _management.ErrorOccurred += ErrorOccurred;

            //--------------------------------------------------------------------------------
            // 共有スペース
            //--------------------------------------------------------------------------------
            SpaceNameComboEditor.DataContext = _model;
            // Any space switch, by the user or by ActiveControls, rebinds both grids and refreshes
            // the login, user-control and message panes.
            SpaceNameComboEditor.SelectionChanged += SpaceNameComboEditorSelectionChanged;
            UpdateButton.Click += UpdateButtonClick;
            ShowPcTokenButton.Click += ShowPcTokenButtonClick;
            // Both hyperlinks only open fixed web pages through _uiGlobal.
            UsageHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.product.example/_share/");
            AboutShareSpaceHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.product.example/free/#share");
            // The space menu content comes from CreateSpaceMenu; the DB, PC and user-control menu
            // buttons below follow the same pattern.
            SpaceMenuButton.SetMenuCreator(CreateSpaceMenu);

            //--------------------------------------------------------------------------------
            // 共有DB
            //--------------------------------------------------------------------------------
            SetupDataGrid(DbDataGrid);
            // The DB grid gets a name column plus a right-aligned, auto-width record-count column.
            SetupDbFieldsLayout(DbDataGrid.FieldLayouts);
            DbDataGrid.MouseDoubleClick += DbDataGridMouseDoubleClick;

            DbAddButton.Click += DbAddButtonClick;
            DbDeleteButton.Click += DbDeleteButtonClick;
            DbOpenButton.Click += DbOpenButtonClick;
            DbHistoryButton.Click += DbHistoryButtonClick;
            TrashBoxButton.Click += TrashBoxButtonClick;
            DbRenameButton.Click += DbRenameButtonClick;
            DbMenuButton.SetMenuCreator(CreateDbMenu);
            DbSearchTextBox.TextChanged += DbSearchTextBoxTextChanged;

            // Both message panes start hidden; UpdateMessageVisibility decides later whether each
            // one shows.
            DbMessagePane.IsShown = false;

            //--------------------------------------------------------------------------------
            // PC
            //--------------------------------------------------------------------------------
            SetupDataGrid(PcDataGrid);
            // The PC grid shows the name and the PC kind; the kind help link below explains the
            // kind values.
            SetupPcFieldsLayout(PcDataGrid.FieldLayouts);

            PcAddButton.Click += PcAddButtonClick;
            PcDeleteButton.Click += PcDeleteButtonClick;
            PcMenuButton.SetMenuCreator(CreatePcMenu);

            PcMessagePane.IsShown = false;
            // Reuses the connection-time text kept in FreeSpaceTimeInfo; the link is hidden by
            // SetPcStatus whenever no monthly limit is shown.
            PcStatusHelpLink.SetHelp(FreeSpaceTimeInfo);
            PcKindHelpLink.SetHelp("種別について：\n\n" +
                "・自PC：自分の PC\n" +
                "・同管理：ライセンス管理者メールアドレスが同じ PC\n" +
                "・別管理：ライセンス管理者メールアドレスが異なる PC\n" +
                "\n" +
                "※ライセンス管理者メールアドレスとは、Brirarel PRO 購入時のメールアドレスです。\n" +
                "　 Brirarel にはありません。(常に「別管理」扱いです)\n" +
                "※ライセンス管理者メールアドレスが同じ場合は参加PCの追加時、リストからPCを選べます。\n" +
                "　 (PCトークンが不要になります)");
            PcSearchTextBox.TextChanged += PcSearchTextBoxTextChanged;

            //--------------------------------------------------------------------------------
            // ユーザー制御
            //--------------------------------------------------------------------------------
            UserManagementButton.Click += UserManagementButtonClick;
            AccessControlButton.Click += AccessControlButtonClick;
            ControlHistoryButton.Click += ControlHistoryButtonClick;

            UserNamePane.Setup(uiGlobal);
            // Changing the auto-login setting re-reads the login user for whichever space is
            // selected at that moment.
            UserNamePane.AutoLoginChanged += (a, b) => UpdateLoginUserInfo(GetSelectedSpaceId());

            UserControlMenuButton.SetMenuCreator(CreateUserControlMenu);

            // Starts the dialog chain that turns on user control for the selected space.
            StartUserControlButton.Click += (a, b) => StartUserControl();

            UserControlHelpLink.SetHelp("ユーザー管理を行うと共有データベースを開くのにログインが必要になります。\n" +
                "ユーザー毎にアクセス出来る対象を制限したり、操作を追跡したり出来ます。\n" +
                "セキュリティが向上します。");

            // Enter inside the login pane logs in just like the login button.
            LoginPane.KeyDown += LoginPaneKeyDown;
            LoginButton.Click += LoginButtonClick;
            PasswordLostHelpLink.SetAction(ShowPasswordLostWindow);

            // Opens the purchase page for the option through _uiGlobal.
            BuyHelpLink.SetAction(() => _uiGlobal.JumpWebPage("https://www.product.example/_buy_option/"));

            //--------------------------------------------------------------------------------
            // 表示更新
            //--------------------------------------------------------------------------------
            DbStatusTextBlock.Text = "";
            // No space is selected yet, so the PC status is cleared and the user-control group is
            // given null, which disables it until data arrives.
            SetPcStatus();
            UpdateUserControlGroup(null);

            //--------------------------------------------------------------------------------
            // ウィンドウイベント
            //--------------------------------------------------------------------------------
            Loaded += WindowLoaded;
        }

        /// <summary>
        /// Shared with other windows through internal access; shown as the help text next to the PC
        /// status line.
        /// </summary>
        internal const string FreeSpaceTimeInfo = "無料スペースには1ヶ月間に接続出来る時間の制限があります。\n" +
                    "\n" +
                    "接続時間は各パソコンで共有データベースを開いている時間の合計です。\n" +
                    "PC-A で 10時間、PC-B で 20時間だと 10+20=30 時間と計算されます。\n" +
                    "\n" +
                    "カウントの精度は秒単位ですが、1回の接続当たりの最低時間(=1時間)が\n" +
                    "あります。翌月になると接続時間はリセットされます。";

        //================================================================================
        // 初期化
        //================================================================================
        internal static void SetupDataGrid(XamDataGrid dataGrid)
        {
            // Shared by the DB and PC grids and by other windows. Single record selection keeps
            // ActiveRecord as the one item that the GetSelected helpers read.
            ControlUtility.SetupDataGrid(dataGrid, DataGridSettingMode.View);
            dataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
            dataGrid.AutoFit = true;
        }

        /// <summary>
        /// Also used elsewhere through internal static access, so the layout depends only on
        /// ShareDbInfoViewRecord property names.
        /// </summary>
        internal static void SetupDbFieldsLayout(FieldLayoutCollection fieldLayouts)
        {
            var fieldLayout = new FieldLayout();
            var fields = fieldLayout.Fields;
            fields.Add(CreateField(nameof(ShareDbInfoViewRecord.Name)));
            // The count column sizes to its content and sits right-aligned; the name column keeps
            // the default width and takes the rest.
            var countField = CreateField(nameof(ShareDbInfoViewRecord.RecordCountString), autoWidth: true);
            countField.HorizontalContentAlignment = HorizontalAlignment.Right;
            fields.Add(countField);

            fieldLayouts.Add(fieldLayout);
        }

        /// <summary>
        /// Mirrors SetupDbFieldsLayout for TerminalInfoViewRecord: name plus an auto-width kind
        /// column.
        /// </summary>
        private void SetupPcFieldsLayout(FieldLayoutCollection fieldLayouts)
        {
            var fieldLayout = new FieldLayout();
            var fields = fieldLayout.Fields;

            fields.Add(CreateField(nameof(TerminalInfoViewRecord.Name)));
            fields.Add(CreateField(nameof(TerminalInfoViewRecord.PcKind), autoWidth: true));

            fieldLayouts.Add(fieldLayout);
        }

        /// <summary>
        /// Builds a field bound by property name; autoWidth switches the width to FieldLength.Auto,
        /// otherwise the grid's default applies.
        /// </summary>
        private static Field CreateField(string name, bool autoWidth = false)
        {
            var field = new Field(name);
            if (autoWidth)
            {
                field.Width = FieldLength.Auto;
            }
            return field;
        }

        /// <summary>
        /// async void event handler. The finally block hides the initializing pane whether
        /// Initialize succeeds, returns false or throws. On false the window closes before the
        /// command runs. The UI lock is released before ProcessCommand, so a command that shows a
        /// message does not run under the lock.
        /// </summary>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //--------------------------------------------------------------------------------
                // 初期化
                //--------------------------------------------------------------------------------
                using (LockUi())
                {
                    var ok = await Initialize();
                    if (!ok)
                    {
                        Close();
                        return;
                    }
                }
            }
            finally
            {
                // Runs even when Close was called above, so the pane never stays visible over a
                // closing window.
                InitializingMsgPane.IsShown = false;
            }

            //--------------------------------------------------------------------------------
            // コマンド処理
            //--------------------------------------------------------------------------------
            await ProcessCommand(_command);
        }

        /// <summary>
        /// DbShare 対応初回起動？
        /// </summary>
        private async Task<bool> Initialize()
        {
            // Fetches the current spaces; a null response counts as failure, and the caller then
            // closes the window.
            var r = await _management.GetInfo(true);
            // The window may have been closed while the request was running; returning false stops
            // any further dialogs from opening on it.
            if (!IsLoaded)
            {
                return false;
            }
            if (r == null)
            {
                return false;
            }
            // The terminal ID must be known before AutoJoinWhenPaidSpace uses it below.
            UpdateThisTerminalId();

            var shareSpacesProps = r.Result?.ShareSpaces;
            var expiredSpaceProps = r.Result?.ExpiredInfo?.Spaces;
            // Either a current space or an expired one counts as having shared before; only when
            // both are missing or empty does the first-step dialog appear.
            if (shareSpacesProps?.Length > 0 || expiredSpaceProps?.Length > 0)
            {
                //--------------------------------------------------------------------------------
                // データベースを共有した事ある場合は、有料スペースに自動で参加
                // IDとパスワードを登録せずにデータベースを共有した事もあるはずなので。
                //--------------------------------------------------------------------------------
                await _management.AutoJoinWhenPaidSpace(r.Result, _thisTerminalId);
                return true;
            }

            //--------------------------------------------------------------------------------
            // スペースがない
            //--------------------------------------------------------------------------------
            var dialog = new Share1stStepWindow(_uiGlobal) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();

            // A result that none of the cases matches falls through to return true, so
            // initialization continues with no space.
            switch (dialog.Result)
            {
                case Share1stStepWindow.ResultType.None:
                    //--------------------------------------------------------------------------------
                    // ×で閉じられた
                    //--------------------------------------------------------------------------------
                    return false;
                // After a free space is obtained, the flow reaches the final return true, and the
                // window then shows the new space.
                case Share1stStepWindow.ResultType.GetSpace:
                    //--------------------------------------------------------------------------------
                    // 無料スペースを取得
                    // 取得後はリクエストしたコマンドは実行されないけれどOK。
                    // これでスペースを共有出来るようになるので、ユーザーが実行出来る。
                    //--------------------------------------------------------------------------------
                    var dbShareOk = ShowDbShareFreeSpaceWindow();
                    if (!dbShareOk)
                    {
                        return false;
                    }
                    break;
                case Share1stStepWindow.ResultType.ShowPcToken:
                    //--------------------------------------------------------------------------------
                    // 有料スペースに参加
                    // 承認されたらコマンドの実行が遅れたけれどOK。
                    //--------------------------------------------------------------------------------
                    var ok = await ShowDbSharePcTokenWindow();
                    if (!ok)
                    {
                        return false;
                    }
                    return (await _management.GetInfo(true))?.HasShareSpace() == true;
                case Share1stStepWindow.ResultType.JoinByAdminEmail:
                    {
                        // Both dialogs of the admin e-mail join must succeed; otherwise
                        // initialization fails and the window closes.
                        var joinOk = JoinByAdminEmail();
                        if (!joinOk)
                        {
                            return false;
                        }
                        return (await _management.GetInfo(true))?.HasShareSpace() == true;
                    }
            }
            return true;
        }

        /// <summary>
        /// Two modal steps: enter the admin e-mail, then the verification code. Cancelling either
        /// returns false. The join itself runs inside the code dialog.
        /// </summary>
        private bool JoinByAdminEmail()
        {
            var joinWindow = new JoinByAdminEmailWindow(_uiGlobal) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (!joinWindow.ShowDialog().GetValueOrDefault())
            {
                return false;
            }

            var codeWindow = new InputVerificationCodeWindow(_uiGlobal, joinWindow.Email) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            codeWindow.SetIconFrom(joinWindow);
            // The join is deferred to the code dialog, so it runs with the code the user typed,
            // and a failure can be handled while that dialog is still open.
            codeWindow.RunAsync = () => joinWindow.RunAsync(codeWindow.Code);
            if (!codeWindow.ShowDialog().GetValueOrDefault())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Menu version of the admin e-mail join. It refuses when the model already holds a free
        /// space, and it refreshes space data only after a successful join.
        /// </summary>
        private async Task RunJoinByAdminEmail()
        {
            //--------------------------------------------------------------------------------
            // 一応、無料アカウントのアカウントかどうかをチェック
            //--------------------------------------------------------------------------------
            if (_model.HasFreeSpace())
            {
                _uiGlobal.ShowMessage("既に無料スペースに参加済みです。切り替えるには、現在参加している無料スペースから、× ボタンでこのPCを解除して下さい。");
                return;
            }
            var ok = JoinByAdminEmail();
            if (!ok)
            {
                return;
            }
            // 更新！
            await _management.GetInfo(true);
        }

        /// <summary>
        /// Handles the startup command after a successful initialization. A null command does
        /// nothing; for activation, a DB missing from the model produces a message and stops.
        /// </summary>
        private async Task ProcessCommand(Command command)
        {
            if (command == null)
            {
                return;
            }

            //--------------------------------------------------------------------------------
            // DBをアクティベートする
            //--------------------------------------------------------------------------------
            if (!command.ActivateDb.IsEmpty)
            {
                // Needs the model filled by the initial response; an ID not found there returns
                // null.
                var info = ActivateDb(command.ActivateDb);
                if (info == null)
                {
                    _uiGlobal.ShowMessage("対象のDBが見つかりません。");
                    return;
                }
            }

            //--------------------------------------------------------------------------------
            // DBの名前を変える
            //--------------------------------------------------------------------------------
            if (!command.RenameDb.IsEmpty)
            {
                // ユーザーログインやアクセス権チェックがいる。
                throw new NotSupportedException("現在、未対応。ユーザーログインやアクセス権チェックがいる。");
            }

            //--------------------------------------------------------------------------------
            // DBを削除する
            //--------------------------------------------------------------------------------
            if (!command.DeleteDb.IsEmpty)
            {
                // ユーザーログインやアクセス権チェックがいる。
                throw new NotSupportedException("現在、未対応。ユーザーログインやアクセス権チェックがいる。");
            }
        }

        /// <summary>
        /// Looks the DB up in the model, then asks ActiveControls to select its space and its grid
        /// row. Returns null without touching the UI when the ID is unknown.
        /// </summary>
        private ShareDbInfoViewRecord ActivateDb(DbId dbId)
        {
            var info = _model.FindDbInfo(dbId);
            if (info == null)
            {
                return null;
            }

            // TerminalId stays empty here, so ActiveControls leaves the PC grid selection alone.
            var activeInfo = new ActiveInfo
            {
                SpaceId = info.ShareSpaceInfo.SpaceId,
                DbId = info.DbId,
            };
            ActiveControls(activeInfo);

            return info;
        }

        //================================================================================
        // メニュー
        //================================================================================
        private void CreateSpaceMenu(ContextMenu menu)
        {
            // The three space actions are async; each lambda awaits its task so the menu item runs
            // the whole operation.
            menu.AddItems(
                MenuMaker.Leaf("共有スペース名変更", async () => await RenameSpaceName()),
                MenuMaker.Leaf("新規無料スペース取得", async () => await GetFreeSpace()),
                MenuMaker.Leaf("スペース管理者で無料スペースに参加", async () => await RunJoinByAdminEmail())
            );
        }

        private void CreateDbMenu(ContextMenu menu)
        {
            // The download entry is built through the main window's PRO menu helper; safe mode is
            // a plain entry.
            menu.AddItems(
                MainWindow.Menu.MenuLeafPro("非共有DBとしてダウンロード...", DownloadForStandaloneDb),
                MenuMaker.Leaf("セーフモードで起動...", SafeModeOpen)
            );
        }

        private void CreatePcMenu(ContextMenu menu)
        {
            menu.AddItems(
                MenuMaker.Leaf("自PC名変更", async () => await RenameThisPcName())
            );
        }

        private void CreateUserControlMenu(System.Windows.Controls.ContextMenu menu)
        {
            menu.AddItems(
                MenuMaker.Leaf("ユーザー管理の無効化(スペース管理者でのみ実行可)...", StopUserControl, CanStopUserControl)
            );
        }

        //================================================================================
        // 共有スペース
        //================================================================================
        private void ResultReceived(object sender, ShareSpaceResultEventArgs e)
        {
            // The PRO terminal cache is replaced only when this response carries a list; otherwise
            // the old entries stay for PcAddButtonClick.
            var resPcs = e.Result?.ProTerminals;
            if (resPcs != null)
            {
                _proTerminalList.Clear();
                _proTerminalList.AddRange(resPcs);
            }

            var thisPcName = e.Result?.RequesterTerminalName;
            if (thisPcName != null)
            {
                // True only when a name was already known and the server now reports a different
                // one. On the first response the name is just recorded, and local PC properties
                // are left unchanged.
                var isUpdateOnly = _thisTerminalName != null && _thisTerminalName != thisPcName;

                _thisTerminalName = thisPcName;

                if (isUpdateOnly)
                {
                    // The callback returns false when the stored name already matches and true
                    // after it changes it, so UpdatePcProperty knows whether anything changed.
                    AppData.UpdatePcProperty(prop =>
                    {
                        if (prop.TerminalName == thisPcName)
                        {
                            return false;
                        }
                        prop.TerminalName = thisPcName;
                        return true;
                    });
                }
            }
            // Makes sure the terminal ID exists before the model compares terminals against it.
            UpdateThisTerminalId();

            var spaces = e.Result?.ShareSpaces;
            var expiredInfo = e.Result?.ExpiredInfo;
            // Every response rebuilds the model. Null spaces, expired info or terminal list are
            // passed on as they are.
            _model.Update(spaces, expiredInfo, resPcs, _thisTerminalId);
            // Selects a space automatically only when none is selected and at least one exists;
            // otherwise the user's current choice is kept.
            if (GetSelectedSpaceId().IsEmpty && _model.ShareSpaceInfoItems.Count > 0)
            {
                ActiveControls();
            }

            // ログイン後のサーバーでのログイン処理更新を優先して、UI情報などを更新。
            var spaceInfo = GetSelectedSpaceInfo();
            // Runs after any server-side login state from the response has been applied, so the
            // user-control group, login pane and messages reflect it.
            UpdateUserControlGroup(spaceInfo);

            UpdateUserLoginPane();

            UpdateMessageVisibility();
        }

        /// <summary>
        /// Shows each error with a fixed title; the handler only queues the message box and returns
        /// at once.
        /// </summary>
        private void ErrorOccurred(object sender, MessageEventArgs e)
        {
            Action action = () => _uiGlobal.ShowMessage(e.Message, "共有管理");

            // どうも、ユーザーログインに失敗した場合など、ダイアログ表示中に Update のコードに来て、DialogResult = true に失敗する。
            // (何かそういう制約だったはず)
            // なので、Loaded を指定して同期的に呼ぶのは意味がないので非同期にする。
            Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Picks the combo selection in this order: the requested space, else the current non-empty
        /// selection, else the first space in the model. With no request it stops there. Otherwise
        /// the grid row selection is queued at Loaded priority, so it runs after SelectionChanged
        /// has rebound the grids. Example: PcAddButtonClick passes only a TerminalId, so the
        /// current space stays, the DB grid is left alone, and only the new PC row is selected.
        /// </summary>
        private void ActiveControls(ActiveInfo activeInfo = null)
        {
            var currentSpaceId = SpaceNameComboEditor.SelectedValue as SpaceId?;
            // Matches only a non-null request whose SpaceId is not empty; a request carrying just
            // a DbId or TerminalId falls through to keep or pick the space.
            if (activeInfo is { SpaceId.IsEmpty: false })
            {
                SpaceNameComboEditor.SelectedValue = activeInfo.SpaceId;
            }
            else if (currentSpaceId is { IsEmpty: false })
            {
                // OK!
            }
            else
            {
                var items = _model.ShareSpaceInfoItems;
                if (items.Count > 0)
                {
                    SpaceNameComboEditor.SelectedValue = items[0].SpaceId;
                }
            }

            // A null request means the caller wants only a space selected and no grid row.
            if (activeInfo == null)
            {
                return;
            }

            // Reads the selected space when the queued action runs, not when it is queued, so any
            // later rebinding is taken into account.
            Action action = () =>
            {
                var spaceInfo = GetSelectedSpaceInfo();
                if (spaceInfo == null)
                {
                    return;
                }

                var dbId = activeInfo.DbId;
                if (!dbId.IsEmpty)
                {
                    // The old selection is cleared before the lookup, so a DB that is not found
                    // leaves nothing selected. Its return also skips the PC part of this action.
                    ClearSelection(DbDataGrid);

                    var viewRecord = spaceInfo.GetDbInfo(dbId);
                    if (viewRecord == null)
                    {
                        return;
                    }

                    SetActiveRecord(DbDataGrid, viewRecord);
                }

                var terminalId = activeInfo.TerminalId;
                if (!terminalId.IsEmpty)
                {
                    ClearSelection(PcDataGrid);

                    // Looks the terminal up in the selected space's records; a missing one leaves
                    // the PC grid with no selection.
                    var viewRecord = spaceInfo.GeTerminalInfo(terminalId);
                    if (viewRecord == null)
                    {
                        return;
                    }

                    SetActiveRecord(PcDataGrid, viewRecord);
                }
            };

            // ロードが先に実行された方がスマートだけど。
            Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears both the active record and the selection list, because GetSelected helpers read
        /// ActiveRecord while the highlight follows the selection.
        /// </summary>
        private static void ClearSelection(XamDataGrid dbDataGrid)
        {
            dbDataGrid.ActiveRecord = null;
            dbDataGrid.SelectedItems.Records.Clear();
        }

        /// <summary>
        /// Does nothing when the grid has no record for the data item; otherwise the row becomes
        /// both active and selected.
        /// </summary>
        private static void SetActiveRecord(XamDataGrid dataGrid, object dataItem)
        {
            var record = dataGrid.GetRecordFromDataItem(dataItem, false);
            if (record == null)
            {
                return;
            }
            record.IsActive = true;
            record.IsSelected = true;
        }

        /// <summary>
        /// With no space, the grids get empty arrays rather than null, so their old rows disappear.
        /// The three refreshes below run in the same order as in ResultReceived.
        /// </summary>
        private void SpaceNameComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                DbDataGrid.DataSource = new ShareDbInfoViewRecord[] { };
                PcDataGrid.DataSource = new TerminalInfoViewRecord[] { };
            }
            else
            {
                DbDataGrid.DataSource = spaceInfo.DbInfoRecords;
                PcDataGrid.DataSource = spaceInfo.TerminalInfoRecords;
            }

            UpdateUserControlGroup(spaceInfo);

            UpdateUserLoginPane();

            UpdateMessageVisibility();
        }

        /// <summary>
        /// The pane's current input is saved into the previous space's slot before CurrentSpaceId
        /// moves; reversing the order would drop what was typed or store it under the new space.
        /// The new space's saved content is then loaded into the pane.
        /// </summary>
        private void UpdateUserLoginPane()
        {
            LoginPane.GetContent(_userLoginDataSet.GetCurrentContent());

            var spaceId = GetSelectedSpaceId();
            _userLoginDataSet.CurrentSpaceId = spaceId;

            LoginPane.SetContent(_userLoginDataSet.GetCurrentContent());

            // The login box shows only for a selected space that has no successful login yet.
            LoginBorder.Visibility = spaceId.IsEmpty || UserLoginManager.IsLoginSuccess(spaceId)
                                     ? Visibility.Collapsed
                                     : Visibility.Visible;
        }

        /// <summary>
        /// Every pane is first reset to hidden, then re-decided for the selected space. No space
        /// disables both grids and clears the status texts. An expired space shows only the expiry
        /// block and returns early, so grid enablement and status texts keep their previous values.
        /// </summary>
        private void UpdateMessageVisibility()
        {
            ExpiredBorder.Visibility = Visibility.Collapsed;

            DbMessagePane.IsShown = false;
            PcMessagePane.IsShown = false;

            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                DbGrid.IsEnabled = false;
                PcGrid.IsEnabled = false;

                DbStatusTextBlock.Text = "";
                SetPcStatus();

                return;
            }

            if (spaceInfo.LimitDate != null)
            {
                ExpiredBorder.Visibility = Visibility.Visible;
                // Shows the limit date as year/month/day, followed by the approximate number of
                // revival days after it.
                ExpiredInfoTextBlock.Text = string.Format("・利用期限：{0:yyyy/M/d}\n", spaceInfo.LimitDate.Value) +
                    string.Format("・復活期間：期限後、約{0}日間", spaceInfo.RevivalDays);
                return;
            }

            // Joined spaces enable the DB grid and ask for a first DB when the list is empty.
            // Spaces this PC has not joined disable the grid and show a not-joined message.
            var joined = spaceInfo.IsJoined(_thisTerminalId);
            if (joined)
            {
                DbGrid.IsEnabled = true;
                if (spaceInfo.DbInfoRecords.Count == 0)
                {
                    DbMessagePane.Message = "＋ボタンでDBを共有して下さい";
                    DbMessagePane.IsShown = true;
                }
            }
            else
            {
                DbGrid.IsEnabled = false;
                DbMessagePane.Message = "共有スペースに参加していません";
                DbMessagePane.IsShown = true;
            }
            // Shown for joined and non-joined spaces alike, so even a non-member sees the space's
            // DB and record usage.
            DbStatusTextBlock.Text = GetDbStatusString(spaceInfo.DbInfoRecords, spaceInfo.SpaceDbsMax, spaceInfo.SpaceRecordsMax);

            // The PC grid stays enabled even when this PC has not joined, so it can be added from
            // here.
            PcGrid.IsEnabled = true;
            if (joined)
            {
                // All is true when every listed terminal is this PC. A joined space therefore gets
                // the add-other-PCs hint while this PC is its only member.
                if (spaceInfo.TerminalInfoRecords.All(r => r.TerminalId == _thisTerminalId))
                {
                    PcMessagePane.Message = "＋ボタンで他のPCを参加させて下さい";
                    PcMessagePane.IsShown = true;
                }
            }
            else
            {
                // A non-joined space asks for joining only when it has no PCs at all; with other
                // members listed, no message appears.
                if (spaceInfo.TerminalInfoRecords.Count == 0)
                {
                    PcMessagePane.Message = "＋ボタンで参加して下さい";
                    PcMessagePane.IsShown = true;
                }
            }
            SetPcStatus(spaceInfo.SpaceAccessTimeHours, spaceInfo.SpaceAccessTimeLimitHours, spaceInfo.TerminalInfoRecords, spaceInfo.SpaceTerminalsMax);
        }

        /// <summary>
        /// Sets the ID only once, from the local terminal data; later calls keep the first value.
        /// </summary>
        private void UpdateThisTerminalId()
        {
            if (_thisTerminalId.IsEmpty)
            {
                _thisTerminalId = AppData.GetTermData().Terminal;
            }
        }

        /// <summary>
        /// Example: two DBs holding 1200 and 300 records, with limits of 5 DBs and 10000 records,
        /// give a count of 2 of 5 DBs and 1500 of 10000 records. The record numbers are formatted
        /// with ToCommaString.
        /// </summary>
        private static string GetDbStatusString(ShareDbInfoViewRecordCollection dbInfoRecords, int spaceDbsMax, int spaceRecordsMax)
        {
            var nowDbCount = dbInfoRecords.Count;
            var nowDbRecords = dbInfoRecords.Sum(r => r.GetRecordCount());
            return $"{nowDbCount}/{spaceDbsMax} DB、{nowDbRecords.ToCommaString()}/{spaceRecordsMax.ToCommaString()} レコード";
        }

        /// <summary>
        /// int.MaxValue as the hour limit means no monthly cap, so status1 stays empty and the time
        /// part is skipped. Example: 12 of 50 hours with 3 of 5 PCs gives the monthly label in
        /// status1, and status2 holds the 12/50 hours followed by the 3/5 PC count.
        /// </summary>
        private void SetPcStatus(int spaceAccessTimeHours, int spaceAccessTimeLimitHours, TerminalInfoViewRecordCollection terminalInfoRecords, int spaceTerminalsMax)
        {
            var status1 = "";
            var status2 = new StringBuilder();
            if (spaceAccessTimeLimitHours < int.MaxValue)
            {
                status1 = "月間接続";
                status2.Append($": {spaceAccessTimeHours}/{spaceAccessTimeLimitHours} 時間、");
            }

            var nowPcCount = terminalInfoRecords.Count;
            status2.Append($"参加: {nowPcCount.ToCommaString()}/{spaceTerminalsMax.ToCommaString()} PC");

            SetPcStatus(status1, status2.ToString());
        }

        /// <summary>
        /// The defaults clear both lines. The help link appears only when the first line has text,
        /// which happens only for capped spaces.
        /// </summary>
        private void SetPcStatus(string status1 = "", string status2 = "")
        {
            PcStatus1TextBlock.Text = status1;
            PcStatus2TextBlock.Text = status2;
            PcStatusHelpLink.Visibility = string.IsNullOrEmpty(PcStatus1TextBlock.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Refreshes under the UI lock, then retries the paid-space auto-join with the new data; a
        /// null response is passed on as a null Result.
        /// </summary>
        private async void UpdateButtonClick(object sender, RoutedEventArgs e)
        {
            using (LockUi())
            {
                var result = await _management.GetInfo(true);
                await _management.AutoJoinWhenPaidSpace(result?.Result, _thisTerminalId);
            }
        }

        /// <summary>
        /// Checks run in order: a space is selected, the user has logged in to it, then the rename
        /// permission. Only after all three does the name dialog open. The new name reaches the UI
        /// through the next response.
        /// </summary>
        private async Task RenameSpaceName()
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "共有スペース名変更");
                return;
            }
            if (!UserLoginManager.IsLoginSuccess(spaceInfo.SpaceId))
            {
                _uiGlobal.ShowMessage("まず、共有スペースにログインしてください。", "共有スペース名変更");
                return;
            }

            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.SpaceRename)
            {
                _uiGlobal.ShowNotPermittedMessage("共有スペース名変更");
                return;
            }

            var dialog = ShowSpaceNameWindow(spaceInfo.Name);
            // DialogResult is read after ShowDialog has returned; null, meaning closed without a
            // result, counts as cancel.
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                return;
            }

            var req = new ShareSpaceRequest
            {
                TargetSpace = spaceInfo.SpaceId.Value,
                TargetName = dialog.NameText,
            };
            await _management.RunCommand("RenameSpace", req);
        }

        /// <summary>
        /// The three name dialogs share ShareNameWindow and differ only in title and optional
        /// message. Each is shown modally and returned, so the caller reads DialogResult and
        /// NameText.
        /// </summary>
        private ShareNameWindow ShowSpaceNameWindow(string spaceName)
        {
            var dialog = new ShareNameWindow(_uiGlobal, "共有スペース名") { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.NameText = spaceName;
            dialog.ShowDialog();
            return dialog;
        }

        private ShareNameWindow ShowDbNameWindow(string dbName, string msg = null)
        {
            var dialog = new ShareNameWindow(_uiGlobal, "共有DB名", msg) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.NameText = dbName;
            dialog.ShowDialog();
            return dialog;
        }

        private ShareNameWindow ShowThisPcNameWindow(string pcName)
        {
            var dialog = new ShareNameWindow(_uiGlobal, "自PC名") { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.NameText = pcName;
            dialog.ShowDialog();
            return dialog;
        }

        /// <summary>
        /// The free-space dialog gets the shared management instance; a null dialog result counts
        /// as failure.
        /// </summary>
        private bool ShowDbShareFreeSpaceWindow()
        {
            var dialog = new DbShareFreeSpaceWindow(_uiGlobal, _management) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            return dialog.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Refuses when the model already has a free space. It then proposes the default free-space
        /// name, requests the space and selects it in the combo box. Returns false on cancel or on
        /// a null response.
        /// </summary>
        private async Task<bool> GetFreeSpace()
        {
            //--------------------------------------------------------------------------------
            // 一応、無料アカウントのアカウントかどうかをチェック
            //--------------------------------------------------------------------------------
            if (_model.HasFreeSpace())
            {
                _uiGlobal.ShowMessage("既に無料スペースは取得済みです。切り替えるには、現在参加している無料スペースから、× ボタンでこのPCを解除して下さい。");
                return false;
            }

            var name = ShareSpaceCommand.GetShareSpaceDefaultName(ShareSpaceType.Free);
            var dialog = ShowSpaceNameWindow(name);
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                return false;
            }

            var response = await _management.GetFreeSpace(dialog.NameText);
            if (response == null)
            {
                return false;
            }

            // Only the space is requested, so ActiveControls switches the combo to the new space
            // and leaves both grids' row selection alone.
            var info = new ActiveInfo
            {
                SpaceId = response.GetTargetSpaceId(),
            };
            ActiveControls(info);

            return true;
        }

        /// <summary>
        /// The token item is fetched and the dialog built under the lock, but ShowDialog runs after
        /// the lock has been released. The item is passed on without a null check.
        /// </summary>
        private async void ShowPcTokenButtonClick(object sender, RoutedEventArgs e)
        {
            Window dialog;
            using (LockUi())
            {
                var pcTokenItem = await _management.GetPcTokenItem(_thisTerminalId);
                dialog = new DbSharePcTokenWindow(_uiGlobal, _management, _thisTerminalId, pcTokenItem, false)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
            }
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns false only when no token item could be fetched; how the token dialog was closed
        /// is not inspected.
        /// </summary>
        private async Task<bool> ShowDbSharePcTokenWindow()
        {
            var pcTokenItem = await _management.GetPcTokenItem(_thisTerminalId);
            if (pcTokenItem == null)
            {
                return false;
            }

            var dialog = new DbSharePcTokenWindow(_uiGlobal, _management, _thisTerminalId, pcTokenItem, showNotJoinMsg: true) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
            return true;
        }

        /// <summary>
        /// Cheap checks come first: space, permission, an open database, not already shared, not
        /// empty. The membership check then uses the model. The upload and the new row selection
        /// run under the lock, and the open prompt appears after it is released.
        /// </summary>
        private async void DbAddButtonClick(object sender, RoutedEventArgs e)
        {
            //--------------------------------------------------------------------------------
            // 前処理チェック
            //--------------------------------------------------------------------------------
            var spaceId = GetSelectedSpaceId();
            if (spaceId.IsEmpty)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "共有DBを追加");
                return;
            }

            var permissions = GetSpacePermissions(spaceId);
            if (!permissions.DbAdd)
            {
                _uiGlobal.ShowNotPermittedMessage("共有DBを追加");
                return;
            }

            // Without an open container, Db and Main below would not refer to a database, so the
            // method stops here.
            if (!_uiGlobal.HasContainer)
            {
                _uiGlobal.ShowMessage("この操作を行うには、まず共有したいデータベースを開いてください。\n" +
                                      "尚、デモデータの共有も可能です。", "共有DBを追加");
                return;
            }
            if (Db.IsShare())
            {
                _uiGlobal.ShowMessage("現在開いているデータベースは既に共有しています。", "共有DBを追加");
                return;
            }
            // An Age of zero or below is treated as an empty database, and nothing is uploaded.
            if (Db.Age <= 0)
            {
                _uiGlobal.ShowMessage("現在開いているデータベースは内容が空です。", "共有DBを追加");
                return;
            }

            //--------------------------------------------------------------------------------
            // スペース・PCの参加関係をチェック
            //--------------------------------------------------------------------------------
            var spaceInfo = _model.GetShareSpaceInfoItem(spaceId);
            // Membership is checked against the model's terminal list for the chosen space; an
            // unknown space yields null and the same message.
            if (spaceInfo?.GeTerminalInfo(_thisTerminalId) == null)
            {
                _uiGlobal.ShowMessage("このパソコンは指定の共有スペースに参加していません。まず、共有スペースに参加してください。", "共有DBを追加");
                return;
            }

            //--------------------------------------------------------------------------------
            // 名前入力
            //--------------------------------------------------------------------------------
            var defaultDbName = GetDefaultDbName(_management);
            var dialog = ShowDbNameWindow(defaultDbName, "現在開いているデータベースを共有します。名前を入力して下さい。");
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                return;
            }
            var dbName = dialog.NameText;

            //--------------------------------------------------------------------------------
            // 外部ファイルを合成して共有DBに登録
            //--------------------------------------------------------------------------------
            DbId dbId;
            using (LockUi())
            {
                // The open database, its share settings and its binary data info are uploaded
                // together. A null response means the error was already reported through
                // ErrorOccurred.
                var r = await _management.UploadDb(Main.Db, Main.GetShareSettings(true), Main.GetBinaryDataInfo(), spaceId, dbName);
                if (r == null)
                {
                    return; // Error
                }
                // The new DB's ID comes from the response and is used both to select the row and
                // to open the DB afterwards.
                dbId = DbId.Get(r.TargetDb);

                var newInfo = new ActiveInfo
                {
                    SpaceId = spaceId,
                    DbId = dbId,
                };
                ActiveControls(newInfo);
            }

            //--------------------------------------------------------------------------------
            // 共有したDBを開くかを確認
            //--------------------------------------------------------------------------------
            if (_uiGlobal.ShowMessage("共有したデータベースを開きますか？", "共有DBのオープン", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            OpenShareDb(dbId);
        }

        /// <summary>
        /// Example: a current name of " Sales " gives "Sales" followed by a space and the shared
        /// suffix, which GetSimpleDbName later strips back to "Sales".
        /// </summary>
        public static string GetDefaultDbName(ShareDbManagement management)
        {
            return management.GetCurrentDbName().Trim() + " (共有)";
        }

        /// <summary>
        /// Checks the selected row and the delete permission for that DB, then confirms and
        /// deletes. After a successful delete, the recent-file entry is removed and the resident
        /// state cleared, but only when RecentFileManager.Delete returns true.
        /// </summary>
        private async void DbDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("削除したいデータベースを選択して下さい。", "DBを削除");
                return;
            }

            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, viewRecord.DbId, DbPermissionType.Delete))
            {
                _uiGlobal.ShowNotPermittedMessage("DBを削除");
                return;
            }

            var ok = await DbDelete(viewRecord);
            if (!ok)
            {
                return;
            }

            // Shared DBs are opened through a start-up file path derived from the DbId, so the
            // recent list holds that path.
            string startFilePath = ShareDbInfo.GetStartUpFilePath(viewRecord.DbId);
            bool isLast = AppData.RecentFileManager.Delete(startFilePath, true, true);
            if (!isLast)
            {
                return;
            }

            AppData.RecentFileManager.Remove(startFilePath);
            ResidentController.ClearResident(startFilePath);
        }

        /// <summary>
        /// Asks for confirmation by name; any non-null server response counts as success.
        /// </summary>
        private async Task<bool> DbDelete(ShareDbInfoViewRecord viewRecord)
        {
            if (_uiGlobal.ShowMessage("「" + viewRecord.Name + "」を削除しますか？", "共有DBの削除", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }

            var r = await _management.DeleteDb(viewRecord.DbId);
            return r != null;
        }

        /// <summary>
        /// Resolves the row from the clicked element; clicks on headers or empty space yield no
        /// record and are ignored.
        /// </summary>
        private void DbDataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var record = DataGridUtility.GetDataRecord(DataGridUtility.GetDataRecordPresenter(e.OriginalSource));
            if (record == null)
            {
                return;
            }

            var viewRecord = record.DataItem as ShareDbInfoViewRecord;
            if (viewRecord == null)
            {
                return;
            }

            OpenShareDb(viewRecord.DbId);
        }

        private void DbOpenButtonClick(object sender, RoutedEventArgs e)
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("開きたいデータベースを選択して下さい。");
                return;
            }
            OpenShareDb(viewRecord.DbId);
        }

        /// <summary>
        /// The open permission is checked against the space selected in the combo box. The window
        /// closes only when the main window reports a successful open, so on failure the user stays
        /// here.
        /// </summary>
        private void OpenShareDb(DbId dbId)
        {
            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, dbId, DbPermissionType.Open))
            {
                _uiGlobal.ShowNotPermittedMessage("DBを開く");
                return;
            }

            using (LockUi())
            {
                string filePath = ShareDbInfo.GetStartUpFilePath(dbId);
                var ok = MainWindow.OpenDbFile(filePath);
                if (ok)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Same checks as a normal open. PrepareSafeMode must succeed before the file is opened,
        /// and the window closes only after a successful open.
        /// </summary>
        private void SafeModeOpen()
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("セーフモードで起動したいデータベースを選択して下さい。");
                return;
            }

            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, viewRecord.DbId, DbPermissionType.Open))
            {
                _uiGlobal.ShowNotPermittedMessage("DBを開く");
                return;
            }

            using (LockUi())
            {
                string filePath = ShareDbInfo.GetStartUpFilePath(viewRecord.DbId);

                var ok = DbFileButton.PrepareSafeMode(_uiGlobal, AppData.RecentFileManager, filePath);
                if (!ok)
                {
                    return;
                }

                ok = MainWindow.OpenDbFile(filePath);
                if (ok)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Uses the space stored on the record itself rather than the combo selection, and needs no
        /// permission check here.
        /// </summary>
        private void DbHistoryButtonClick(object sender, RoutedEventArgs e)
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("更新履歴を表示したいデータベースを選択して下さい。");
                return;
            }

            var dbId = viewRecord.DbId;
            var spaceId = viewRecord.ShareSpaceInfo.SpaceId;
            DbHistoryManager.GetInstance().OpenHistory(_uiGlobal, dbId, null, spaceId);
        }

        /// <summary>
        /// Two separate permissions apply: one to view the trash and one to restore from it. The
        /// trash window loads its data in its own Loaded handler and closes itself if the refresh
        /// fails or no space is selected. A restore is requested only when the user picked a DB.
        /// </summary>
        private async void TrashBoxButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceId = GetSelectedSpaceId();
            var permissions = GetSpacePermissions(spaceId);
            if (!permissions.DbShowTrashBox)
            {
                _uiGlobal.ShowNotPermittedMessage("ごみ箱");
                return;
            }

            var window = new TrashBoxWindow(_uiGlobal) { Owner = this };
            // Runs once the trash window is shown; GetInfo(false) refreshes the model before the
            // selected space's info is passed in.
            window.Loaded += async (a, b) =>
            {
                if (await _management.GetInfo(false) == null)
                {
                    window.Close();
                    return;
                }

                var spaceInfo = GetSelectedSpaceInfo();
                if (spaceInfo == null)
                {
                    window.Close();
                    return;
                }

                window.SetData(spaceInfo);
            };
            window.ShowDialog();
            // A closed window with no chosen record gives an empty ID, which ends the method
            // without a request.
            var dbId = window.SelectedViewRecord?.DbId ?? DbId.Empty;
            if (dbId.IsEmpty)
            {
                return;
            }

            var permissions2 = GetSpacePermissions(spaceId);
            if (!permissions2.DbReturnFromTrashBox)
            {
                _uiGlobal.ShowNotPermittedMessage("ごみ箱から復元");
                return;
            }

            var req = new ShareSpaceRequest
            {
                TargetDb = dbId.Value,
            };
            await _management.RunCommand("RestoreTrashDb", req);
        }

        /// <summary>
        /// Checks the selected row and the rename permission for that DB, then hands off to
        /// DbRename.
        /// </summary>
        private async void DbRenameButtonClick(object sender, RoutedEventArgs e)
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("名前を変更したいデータベースを選択して下さい。");
                return;
            }

            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, viewRecord.DbId, DbPermissionType.Rename))
            {
                _uiGlobal.ShowNotPermittedMessage("名前変更");
                return;
            }

            await DbRename(viewRecord.DbId, viewRecord.Name);
        }

        /// <summary>
        /// Pre-fills the dialog with the current name; on cancel nothing is sent. The updated name
        /// arrives with the next response.
        /// </summary>
        private async Task DbRename(DbId dbId, string orgName)
        {
            var dialog = ShowDbNameWindow(orgName);
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                return;
            }

            var req = new ShareSpaceRequest
            {
                TargetDb = dbId.Value,
                TargetName = dialog.NameText,
            };
            await _management.RunCommand("RenameDb", req);
        }

        /// <summary>
        /// Filters rows by changing their visibility; the data source stays as it is. Rows not
        /// holding a ShareDbInfoViewRecord are left untouched.
        /// </summary>
        private void DbSearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var searcher = new TextSearcher(DbSearchTextBox.Text);
            foreach (var item in DbDataGrid.Records.OfType<DataRecord>())
            {
                if (item.DataItem is ShareDbInfoViewRecord viewRecord)
                {
                    item.Visibility = searcher.IsMatch(viewRecord.Name)
                                          ? Visibility.Visible
                                          : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// PC rows match on either the name or the PC kind text.
        /// </summary>
        private void PcSearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var searcher = new TextSearcher(PcSearchTextBox.Text);
            foreach (var item in PcDataGrid.Records.OfType<DataRecord>())
            {
                if (item.DataItem is TerminalInfoViewRecord viewRecord)
                {
                    item.Visibility = searcher.IsMatch(viewRecord.Name, viewRecord.PcKind)
                                          ? Visibility.Visible
                                          : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Checks the selected row and the download permission, then suggests a file name without
        /// the shared suffix. Cancelling the save dialog stops. After a successful download it
        /// offers to open the file.
        /// </summary>
        private void DownloadForStandaloneDb()
        {
            var viewRecord = GetSelectedDbRecord();
            if (viewRecord == null)
            {
                _uiGlobal.ShowMessage("ダウンロードしたいデータベースを選択して下さい。");
                return;
            }

            var spaceId = GetSelectedSpaceId();
            if (!GetSpaceDbPermissions(spaceId, viewRecord.DbId, DbPermissionType.Download))
            {
                _uiGlobal.ShowNotPermittedMessage("DBダウンロード");
                return;
            }

            var simpleName = GetSimpleDbName(viewRecord.Name);
            var filePath = GetDownloadFilePath(simpleName);
            if (filePath == null)
            {
                return;
            }

            // A synchronous call that reports success as a bool; false ends the method silently.
            var ok = _management.DownloadDb(viewRecord.DbId, filePath, _uiGlobal.Restriction, _uiGlobal.TelNoSplitter, null, this);
            if (!ok)
            {
                return;
            }

            var res = _uiGlobal.ShowMessage("ダウンロードしたデータベースを開きますか？", "ダウンロード完了", MessageBoxButton.YesNo);
            if (res == MessageBoxResult.Yes)
            {
                MainWindow.OpenDbFile(filePath);
            }
        }

        /// <summary>
        /// データベースの共有(共有)を削除したものを取得。
        /// </summary>
        public static string GetSimpleDbName(string name)
        {
            // Null becomes an empty string, and surrounding spaces are removed before the suffix
            // test.
            var orgName = (name ?? "").Trim();
            if (!orgName.EndsWith(ShareDbNameSuffix))
            {
                return orgName;
            }
            // Example: "Sales (共有)" loses the suffix, and TrimEnd removes the space before it,
            // giving "Sales".
            return orgName.Substring(0, orgName.Length - ShareDbNameSuffix.Length).TrimEnd();
        }

        /// <summary>
        /// Returns null when the save dialog is cancelled; callers treat null as stop.
        /// </summary>
        private string GetDownloadFilePath(string fileName)
        {
            var dialogHelper = SaveFileDialogHelper.GetDownloadDbDialog(_uiGlobal);
            dialogHelper.SetFileName(fileName);
            if (!dialogHelper.ShowDialog())
            {
                return null;
            }
            return dialogHelper.FileName;
        }

        /// <summary>
        /// Needs a selected space and the join permission. The candidates come from the cached PRO
        /// terminals, the space's current terminal set and this PC's ID. After a successful join,
        /// the new PC row is selected.
        /// </summary>
        private async void PcAddButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "PCを登録");
                return;
            }
            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.TerminalJoin)
            {
                _uiGlobal.ShowNotPermittedMessage("PCを登録");
                return;
            }

            var isPro = _uiGlobal.Restriction.IsPro;
            var itemArray = SelectingTerminalInfo.GetArray(_proTerminalList, spaceInfo.GetTerminalSet(), _thisTerminalId);
            var response = await _management.EnterPcToShareSpace(this, spaceInfo, isPro, itemArray);
            if (response == null)
            {
                return;
            }

            var info = new ActiveInfo
            {
                TerminalId = response.GetTargetTerminalId(),
            };
            ActiveControls(info);
        }

        /// <summary>
        /// Checks run in order: space, release permission, selected PC, confirmation. Removing the
        /// last PC of a free space asks a second time, because the space and its DBs then go away.
        /// </summary>
        private async void PcDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "PCを解除");
                return;
            }
            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.TerminalRelease)
            {
                _uiGlobal.ShowNotPermittedMessage("PCを解除");
                return;
            }

            var terminalRecord = GetSelectedTerminalRecord();
            if (terminalRecord == null)
            {
                _uiGlobal.ShowMessage("参加を解除したいPCを選択して下さい。", "PCを解除");
                return;
            }

            var msg = "「" + spaceInfo.Name + "」に参加している「" + terminalRecord.Name + "」を解除しますか？";
            if (_uiGlobal.ShowMessage(msg, "PCを解除", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            // Count 1 means the PC being released is the only member, so releasing it empties the
            // space.
            if (spaceInfo.SpaceType == ShareSpaceType.Free && spaceInfo.TerminalInfoRecords.Count == 1)
            {
                var msg2 = "参加PCが1台もなくなると、無料スペースは削除されます。\nこのスペースに保存されたDBも自動的に削除されますが\nよろしいですか？";
                if (_uiGlobal.ShowMessage(msg2, "再確認", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The space is sent as SpaceId.Value and the terminal as TerminalId.Id; these are the
            // two identifier members the request uses.
            var req = new ShareSpaceRequest
            {
                TargetSpace = spaceInfo.SpaceId.Value,
                TargetTerminal = terminalRecord.TerminalId.Id,
            };
            await _management.RunCommand("ReleaseTerminal", req);
        }

        /// <summary>
        /// Offers the last name reported by the server. When the next response carries the new
        /// name, ResultReceived also updates the local PC property.
        /// </summary>
        private async Task RenameThisPcName()
        {
            var name = _thisTerminalName;
            var dialog = ShowThisPcNameWindow(name);
            if (!dialog.DialogResult.GetValueOrDefault())
            {
                return;
            }

            var req = new ShareSpaceRequest
            {
                TargetName = dialog.NameText,
            };
            await _management.RunCommand("RenameThisTerminalName", req);
        }

        /// <summary>
        /// 選択中の共有スペースID。<see cref="SpaceId.Empty"/> なら未選択。
        /// </summary>
        private SpaceId GetSelectedSpaceId()
        {
            // Any selected value that is not a SpaceId, including null, maps to Empty.
            return SpaceNameComboEditor.SelectedValue is SpaceId spaceId ? spaceId : SpaceId.Empty;
        }

        /// <summary>
        /// 選択中の共有スペース情報。未選択なら <c>null</c>。
        /// </summary>
        private ShareSpaceInfoItem GetSelectedSpaceInfo()
        {
            var spaceId = GetSelectedSpaceId();
            // An empty ID finds no item in the model, so callers get null.
            return _model.GetShareSpaceInfoItem(spaceId);
        }

        /// <summary>
        /// Reads the active row and marks it selected as a side effect, so the highlighted row
        /// always matches the one the action uses.
        /// </summary>
        private ShareDbInfoViewRecord GetSelectedDbRecord()
        {
            var dataRecord = DbDataGrid.ActiveRecord as DataRecord;
            if (dataRecord?.DataItem is not ShareDbInfoViewRecord viewRecord)
            {
                return null;
            }
            dataRecord.IsSelected = true;
            return viewRecord;
        }

        private TerminalInfoViewRecord GetSelectedTerminalRecord()
        {
            // Same pattern as the DB helper, applied to the PC grid.
            var dataRecord = PcDataGrid.ActiveRecord as DataRecord;
            if (dataRecord?.DataItem is not TerminalInfoViewRecord viewRecord)
            {
                return null;
            }
            dataRecord.IsSelected = true;
            return viewRecord;
        }

        //================================================================================
        // ユーザー制御
        //================================================================================
        private void UpdateUserControlGroup(ShareSpaceInfoItem shareSpaceInfoItem)
        {
            // A null item maps to an empty space ID. The group is enabled only when this PC has
            // joined the space, and the on and off panels swap on whether the space uses user
            // control.
            var spaceId = shareSpaceInfoItem?.SpaceId ?? SpaceId.Empty;

            var useUserControl = AppData.UserLoginManager.UseUserControl(spaceId);
            var joined = shareSpaceInfoItem?.IsJoined(_thisTerminalId) == true;

            UserControlGrid.IsEnabled = joined;

            UserControlOnPanel.Visibility = useUserControl ? Visibility.Visible : Visibility.Collapsed;
            UserControlOffPanel.Visibility = useUserControl ? Visibility.Collapsed : Visibility.Visible;

            UpdateLoginUserInfo(spaceId);
        }

        /// <summary>
        /// Three modal steps must all succeed: the description, the enable dialog and the
        /// confirmation dialog. The login ID chosen in the enable step is then stored with an empty
        /// password and auto-login off, so the user has to log in once by hand.
        /// </summary>
        private void StartUserControl()
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "ユーザー管理の有効化");
                return;
            }

            var dialog = new UserControlDescriptionWindow(_uiGlobal)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "ユーザー管理の有効化",
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var window = new EnableUserControlWindow(_uiGlobal, _management, spaceInfo.SpaceId)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "ユーザー管理の有効化"
            };
            if (!window.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var window2 = new DetermineUserControlWindow(_uiGlobal, _management, window)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "ユーザー管理の有効化"
            };
            if (!window2.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Writes into the current space's slot; UpdateUserLoginPane below then reloads the
            // pane from it.
            var userLoginDataContent = _userLoginDataSet.GetCurrentContent();
            userLoginDataContent.Content.Id = window.LoginId;
            userLoginDataContent.Content.Pass = "";
            userLoginDataContent.AutoLogin = false;
            LoginPane.SetContent(userLoginDataContent);
            UserLoginManager.UpdateAndSaveContent(userLoginDataContent);

            UpdateUserLoginPane();

            var spaceInfo2 = GetSelectedSpaceInfo();
            UpdateUserControlGroup(spaceInfo2);

            _uiGlobal.ShowMessage("指定したログインIDとパスワードでログインして下さい。", "ユーザー管理の有効化");
        }

        /// <summary>
        /// The debug setting allows it unconditionally. Otherwise only a login whose user ID equals
        /// the space admin ID qualifies, and no login compares against null and gives false.
        /// </summary>
        private bool CanStopUserControl()
        {
            if (DebugSetting.AllowAllPermissions)
            {
                return true;
            }

            var spaceId = GetSelectedSpaceId();
            var loginUserInfo = UserLoginManager.GetLoginUserInfo(spaceId);
            var requiredUserId = SpaceUserId.SpaceAdmin; // スペース管理者のみがこの操作を実行可能

            return requiredUserId == loginUserInfo?.GetUserId();
        }

        /// <summary>
        /// Confirms, then asks the server to disable user control under the lock. Only after a
        /// non-null response is the cached login for the space cleared and the group refreshed.
        /// </summary>
        private async void StopUserControl()
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "ユーザー管理の無効化");
                return;
            }

            var msg = @"ユーザー管理を無効にしますか？
ログインは不要になり、いつ誰がレコードを更新したかの情報はすべて失われます。

※すべてのパソコンで共有DBを閉じてから実行して下さい。";
            if (_uiGlobal.ShowMessage(msg, "ユーザー管理の無効化", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            using (LockUi())
            {
                var request = new ShareSpaceRequest { TargetSpace = spaceInfo.SpaceId.Value };
                var res = await _management.RunCommand("DisableUserControl", request);
                if (res == null)
                {
                    return;
                }
            }

            // Runs after the lock is released; a null response returned earlier and left the login
            // state untouched.
            UserLoginManager.ClearUserLoginResult(spaceInfo.SpaceId);
            var spaceInfo2 = GetSelectedSpaceInfo();
            UpdateUserControlGroup(spaceInfo2);
        }

        /// <summary>
        /// Like the access-control and history buttons below: a selected space, then the matching
        /// permission, then a modal window for that space.
        /// </summary>
        private void UserManagementButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "ユーザー管理");
                return;
            }

            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.UserManagement)
            {
                _uiGlobal.ShowNotPermittedMessage("ユーザー管理");
                return;
            }

            var dialog = new UserManagementWindow(_uiGlobal, spaceInfo.SpaceId, spaceInfo.Name) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
        }

        private void AccessControlButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "アクセス権");
                return;
            }

            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.UserPermissions)
            {
                _uiGlobal.ShowNotPermittedMessage("アクセス権");
                return;
            }

            var dialog = new PermissionsGroupWindow(_uiGlobal, spaceInfo.SpaceId, DbId.Empty) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
        }

        private void ControlHistoryButtonClick(object sender, RoutedEventArgs e)
        {
            var spaceInfo = GetSelectedSpaceInfo();
            if (spaceInfo == null)
            {
                _uiGlobal.ShowMessage("共有スペースを選択してください。", "操作履歴");
                return;
            }

            var permissions = GetSpacePermissions(spaceInfo.SpaceId);
            if (!permissions.UserHistory)
            {
                _uiGlobal.ShowNotPermittedMessage("操作履歴");
                return;
            }

            var dialog = new UserControlHistoryWindow(_uiGlobal, spaceInfo.SpaceId, spaceInfo.Name) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Hides the user name pane when the space has no login user, including for an empty space
        /// ID.
        /// </summary>
        private void UpdateLoginUserInfo(SpaceId spaceId)
        {
            var loginUserInfo = UserLoginManager.GetLoginUserInfo(spaceId);

            UserNamePane.SetUserInfo(spaceId, loginUserInfo);
            UserNamePane.Visibility = loginUserInfo != null ? Visibility.Visible : Visibility.Collapsed;
        }

        //================================================================================
        // ログイン
        //================================================================================
        private async void LoginPaneKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                await UserLogin(); // 完了してからダイアログを閉じたいので await
            }
        }

        private async void LoginButtonClick(object sender, RoutedEventArgs e)
        {
            await UserLogin();
        }

        /// <summary>
        /// Loops while the server accepts the credentials. An initial password forces a change
        /// dialog; if the user cancels it, the method returns with no message, and otherwise the
        /// check repeats with the updated content. A normal success records the login and saves the
        /// content. Failures break out and are shown after the lock has been released.
        /// </summary>
        private async Task UserLogin()
        {
            UserLoginResult r;
            using (LockUi())
            {
                var dataContent = _userLoginDataSet.GetCurrentContent();
                LoginPane.GetContent(dataContent);
                var spaceId = GetSelectedSpaceId();
                while (true)
                {
                    r = await _management.UserLoginCheck(spaceId, dataContent.Content);
                    // Both a rejected login and a null result leave the loop; only a non-null
                    // result produces a message below.
                    if (r?.Ok != true)
                    {
                        break;
                    }

                    if (r.IsInitialPass) // 開発者でない場合、通常はログイン時は初期パスではないし、新規アカウントならすぐに初期パスを変更するはずだから、ここで処理するしかない筈
                    {
                        var dialog = UserLoginManager.ChangeInitialPassword(_uiGlobal, r, dataContent.Content, this);
                        if (!dialog)
                        {
                            return;
                        }

                        // Puts the changed password back into the pane before the check repeats.
                        LoginPane.SetContent(dataContent);
                        continue;
                    }

                    // Records the successful login with its user and space permissions, which
                    // later GetSpacePermissions calls read.
                    UserLoginManager.AddSuccessLogin(dataContent.Content, r.User, r.Permissions?.Space);
                    UserLoginManager.UpdateAndSaveContent(dataContent);

                    UpdateUserLoginPane(); // 先にログインの有無を変えておかないと、ユーザー制御無効化EnableUserControlの場合に GetSelectedSpaceInfo で落ちる。

                    var spaceInfo = GetSelectedSpaceInfo();
                    UpdateUserControlGroup(spaceInfo);

                    if (dataContent.AutoLogin)
                    {
                        UserLoginManager.ShowAutoLoginOnMessage(_uiGlobal, this);
                    }

                    return;
                }
            }

            // Shows the server's error text and moves focus to the field its error type names.
            if (r != null)
            {
                _uiGlobal.ShowMessage(r.ErrorMsg, "ログイン");
                LoginPane.SetFocus(r.ErrorType);
            }
        }

        private void ShowPasswordLostWindow()
        {
            var spaceId = GetSelectedSpaceId();
            // Passes the selected space, which may be empty, along with this window as owner.
            _management.ShowPasswordLostWindow(spaceId, this);
        }

        //================================================================================
        // 使用レコード情報
        //================================================================================
        private SpacePermissionsHolder GetSpacePermissions(SpaceId spaceId)
        {
            // Permissions come from the current login of the given space; every action gate above
            // goes through this or GetSpaceDbPermissions.
            return UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId);
        }

        //================================================================================
        // その他
        //================================================================================
        private bool GetSpaceDbPermissions(SpaceId spaceId, DbId dbId, DbPermissionType type)
        {
            // DB-level check for a single operation type on the given DB within the space's
            // permission holder.
            var holder = UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId);
            return holder.GetDbPermission(type, dbId);
        }

        private IDisposable LockUi()
        {
            // Every caller disposes the result through a using block, so the lock spans only the
            // work inside that block.
            return _uiLocker.Lock();
        }
    }
}
