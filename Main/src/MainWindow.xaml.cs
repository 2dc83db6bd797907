/*
 * Runs the main application window. It owns the docked content panes, the sidebar, the status bar,
 * the menu and an optional tray icon, and ties them to the database container held by UiGlobal.
 * Opening a database always runs SetupMain, then CompleteLoad, then SetupUi, because SetupUi and
 * most helpers read Main, which exists only after SetupMain registers it. Share databases also
 * connect through DbConnectHandler, which hands UI work back with Dispatcher.BeginInvoke. Database
 * errors publish a StatusWaiter under a lock so exit paths wait for the error message to be
 * dismissed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CommonData;
using DataStructure;
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Permissions;
using DataStructure.UserControl;
using Brirarel;
using InfoBase;
using Infragistics.Windows.DockManager;
using JetBrains.Annotations;
using Main.Cti;
using Main.Data;
using Main.DbCreation;
using Main.DbHistory;
using Main.DbShare;
using Main.DbShare.UserControl;
using Main.LayoutKeeping;
using Main.MainPanes;
using Main.MainPanes.Start;
using Main.Parts.Navigation;
using Main.Resident;
using Main.Restricting;
using Main.Sidebars;
using Main.Sidebars.TableList;
using Main.StatusArea;
using Main.Tools;
using Main.Version;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.DockManager;
using UiSupporting.GridSplitter;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;
using Rectangle = System.Drawing.Rectangle;

namespace Main
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, IMainWindow
    {
        private static readonly Logger Log = Logger.Get("Main");

        /// <summary>
        /// Application-wide UI context. Main and Db read the container registered on it, so they
        /// only have meaning after SetupMain has called SetContainer; HasMainContainer is the guard
        /// for that.
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        internal IDatabase Db => _uiGlobal.Db;

        private readonly MenuData _menuData;
        internal MenuData Menu => _menuData;

        /// <summary>
        /// Wraps the DockManager. Panes are added, switched and closed through it, and its
        /// ContentClosing and ContentRemoved events drive the edit prompt and pane disposal.
        /// </summary>
        private readonly ContentManger _contentManger;

        private readonly StatusManager _statusManager;
        /// <summary>
        /// Per-type accessors built over _statusManager; SetStatusMessage and
        /// SetShareDbStatusMessage pick one by StatusMessageType or by a named member.
        /// </summary>
        private readonly StatusMessageAccessorSet _statusMessageAccessorSet;

        private readonly NavigationManager _navigationManager;
        internal NavigationManager NavigationManager => _navigationManager;

        /// <summary>
        /// While true, WindowClosing cancels the close and hides the window to the tray instead;
        /// Quit clears it for the length of its Close call.
        /// </summary>
        private bool _isResident;
        /// <summary>
        /// Toggled by Ctrl+Alt+Shift+T; when false, UpdateWindowTitle leaves the subtitle out even
        /// if one is configured.
        /// </summary>
        private bool _showSubTitle = true;

        /// <summary>
        /// Created the first time SetResident(true) runs and reused afterwards; it is disposed and
        /// cleared in UiGlobalDisposing.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _notifyIcon;

        /// <summary>
        /// Type of the sidebar currently in SidebarGrid; SwitchSidebar rebuilds the sidebar only
        /// when a different type is requested.
        /// </summary>
        private SidebarType _sidebarType;

        private bool HasMainContainer => _uiGlobal.HasContainer;

        /// <summary>
        /// Progress dialog shown on the first access to a share database; CloseShareDbStartDialog
        /// closes it and clears this field.
        /// </summary>
        private ShareDbInitializer? _shareDbInitializer;
        /// <summary>
        /// Set when a share database with Age 0 is opened. While set, progress goes to the dialog
        /// instead of the status bar, and a failed Initialized event exits the application.
        /// </summary>
        private bool _shareDbFirstAccess;
        /// <summary>
        /// Set when the Initialized connection event arrives, so a queued initializer dialog that
        /// runs later is skipped.
        /// </summary>
        private bool _shareDbInitialized;

        /// <summary>
        /// Set once closing has been accepted or the window has closed; later Progress events then
        /// set ExitRequest on the connection event.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// True except during Quit(false). It decides whether the commit prompt offers Cancel and
        /// whether a failed commit may cancel the close.
        /// </summary>
        private bool _cancelableQuitting = true;

        /// <summary>
        /// Non-null from the moment a database error is raised until its message box is dismissed.
        /// It is read and written from Db event handlers and dispatcher callbacks, so every access
        /// holds _dbErrorProcessingLock.
        /// </summary>
        private StatusWaiter<bool>? _dbErrorProcessing;
        private readonly object _dbErrorProcessingLock = new object();

        /// <summary>
        /// Starts database creation from AppData.ArgDbMakingFilePath; WindowLoaded queues it at
        /// Input priority only when that path is non-empty.
        /// </summary>
        private void StartDbMakingFromFile()
        {
            new DbCreationManager(_uiGlobal, this).StartFromFile(AppData.ArgDbMakingFilePath, false);
        }

        /// <summary>
        /// Builds the managers, subscribes window and pane events, and then may open a database or
        /// a demo. When dataFileLock is given and OpenDbFile fails, the constructor throws
        /// ApplicationException. Whatever happened, at least one tab is open at the end.
        /// </summary>
        public MainWindow(UiGlobal uiGlobal, DataFileLock? dataFileLock = null, Action? startedAction = null)
        {
            // Must come first: DockManager, MainMenu, StatusMessageBlock and the other named
            // elements used below are created here.
            InitializeComponent();

            Title = MainInfo.AppName;
            // Sidebar, splitter and left status item stay hidden until SetupUi shows them after a
            // database has been set up.
            ShowParts(false);

            _uiGlobal = uiGlobal;
            // Registers this window on the UI context before the menu, status and navigation
            // managers are built from uiGlobal.
            _uiGlobal.SetMainWindow(this);

            _contentManger = new ContentManger(DockManager);

            _menuData = new MenuData(uiGlobal, this, MainMenu);

            _statusManager = new StatusManager(uiGlobal, StatusMessageBlock);
            _statusMessageAccessorSet = new StatusMessageAccessorSet(_statusManager);

            _navigationManager = new NavigationManager(uiGlobal, this);

            // With no database yet, GetDbName may be empty, and the title is then only the
            // application title.
            UpdateWindowTitle();
            UpdateMainMenu();

            UserNamePane.Setup(uiGlobal);

            SidebarButton.Visibility = Visibility.Collapsed;

            // Lets files be dropped anywhere on the grid; WindowDragOver picks the cursor effect
            // and WindowDrop opens each usable path.
            MainGrid.AllowDrop = true;
            MainGrid.DragOver += WindowDragOver;
            MainGrid.Drop += WindowDrop;

            AppData.ShareNameManager.ShareNameChanged += ShareNameChanged;

            _contentManger.ContentRemoved += MainContentRemoved;
            _contentManger.ContentClosing += MainContentClosing;
            _contentManger.NewTabClick += NewTabClick;
            // Switching tabs re-evaluates the main-pane status message for the newly active pane.
            _contentManger.ActiveContentChanged += delegate { UpdateMainPaneStatusMessage(); };

            // The close button of the status message is shown only while the mouse is over the
            // status bar.
            MainStatusBar.MouseEnter += delegate { StatusMessageBlock.ShowCloseButton(true); };
            MainStatusBar.MouseLeave += delegate { StatusMessageBlock.ShowCloseButton(false); };

            Loaded += WindowLoaded;
            PreviewKeyDown += WindowKeyDown;
            Closing += WindowClosing;
            // After the window has closed, any later share-connection progress is told to stop,
            // and the normal exit code is used.
            Closed += delegate
            {
                _closing = true;
                App.RunExit(App.ExitNormal, null);
            };

            // When the UI context is disposed, the layout is saved and the panes and tray icon are
            // released.
            _uiGlobal.Disposing += UiGlobalDisposing;
            _uiGlobal.AddUiManager(DbHistoryManager.GetInstance());

            _statusManager.UpdateNewsMessage();
            // Passing no user info collapses the user name pane until a share login succeeds.
            UpdateLoginUser(SpaceId.Empty, null);

            if (dataFileLock != null)
            {
                // OpenDbFile disposes the lock itself on every false return, so only the exception
                // is left to signal the failure.
                if (!OpenDbFile(dataFileLock, startedAction))
                {
                    throw new ApplicationException();
                }
            }

            // If a database was opened just above, OpenDemoDb sees a container and starts a
            // separate process for the demo instead of loading it here.
            if (AppData.IsDemo)
            {
                OpenDemoDb(AppData.DemoType, false, true);
            }

            // Guarantees one tab: a table selector when a database is loaded, otherwise the start
            // page.
            if (_contentManger.ContentCount == 0)
            {
                if (_uiGlobal.HasContainer)
                {
                    AddTableSelectorPane();
                }
                else
                {
                    AddStartPane();
                }
            }
        }

        private UserLoginManager UserLoginManager => AppData.UserLoginManager;

        /// <summary>
        /// Opens _Test.ffdb beside the application with the same SetupMain, CompleteLoad, SetupUi
        /// sequence used for real files. It returns false without doing anything when a startup
        /// file path is set. With load false it generates test data and opens a record list for the
        /// main test table.
        /// </summary>
        private bool TestCode(bool load)
        {
            if (!string.IsNullOrEmpty(AppData.ArgStartUpFilePath))
            {
                return false;
            }

            var path = Path.Combine(AppData.AppDir, "_Test.ffdb");
            var dataFileLock = new DataFileLock(path, false, false, true);

            SetupMain(dataFileLock, SpaceId.Empty, null, null, load);
            CompleteLoad(true);
            SetupUi();

            if (!load)
            {
                TestData.CreateTestData(Main);

                var db = Db;
                // The table lookup and the pane creation happen inside one access lock on the
                // database.
                using (db.BeginAccessLock())
                {
                    var table = db.FindTable(TestData.MainTableName);
                    if (table != null)
                    {
                        AddRecordListPane(table);
                    }
                }
            }

            if (_contentManger.ContentCount == 0)
            {
                AddTableSelectorPane();
            }

            return true;
        }

        /// <summary>
        /// Runs once, after the window has a handle. It installs the system hooks, may queue
        /// database creation, and then loops for the life of the window, refreshing end-of-run
        /// data, version info and news every 24 hours.
        /// </summary>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes itself so the hooks and the endless daily loop are never set up twice.
            Loaded -= WindowLoaded;
            if (AppData.ResidentRequest)
            {
                HideToTray();
            }

            AppData.SetMainWindowActivated(ActivatedHandler);

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

            // The HWND exists only after loading, so the message hook for device arrival can be
            // added only here.
            var wih = new WindowInteropHelper(this);
            var hwndSource = HwndSource.FromHwnd(wih.Handle);
            hwndSource?.AddHook(WndProc);

            if (!string.IsNullOrEmpty(AppData.ArgDbMakingFilePath))
            {
                await Dispatcher.BeginInvoke(StartDbMakingFromFile, DispatcherPriority.Input);
            }

            // The loop has no exit. Each pass waits 24 hours, then runs the saving and version
            // check on a pool thread and posts the news refresh back to the dispatcher, because
            // UpdateNewsMessage touches UI elements.
            while (true)
            {
                await TimeUtility.TaskDelay(new TimeSpan(24, 0, 0));
                await Task.Run(() =>
                {
                    AppData.SaveEndAppData(Starter.GetEndAppData(_uiGlobal), false);

                    VersionUpdater.CreateInstance(_uiGlobal.Restriction, AppData.AppSetting.VerInfoUrl);
                    Dispatcher.BeginInvoke(_statusManager.UpdateNewsMessage);
                });
            }
        }

        /// <summary>
        /// Maps the availability flag to one of two system event types and forwards it to the UI
        /// context.
        /// </summary>
        private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            var type = e.IsAvailable ? SystemEventType.NetworkAvailable : SystemEventType.NetworkUnavailable;

            _uiGlobal.SystemEventOccurred(type);
        }

        /// <summary>
        /// Standard Windows message and wParam values for a device change and for a device that has
        /// just arrived.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;

        /// <summary>
        /// Raises DeviceArrival only for arrival notifications; other device-change wParam values,
        /// such as removal, are ignored. It always returns zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // handled is never set, so WPF still processes the message.
            if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVICEARRIVAL)
            {
                _uiGlobal.SystemEventOccurred(SystemEventType.DeviceArrival);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Marks the event handled and offers Copy and Link only when FileOpener finds at least one
        /// usable path in the dragged data; otherwise no drop is allowed.
        /// </summary>
        private static void WindowDragOver(object sender, DragEventArgs e)
        {
            e.SetHandled();
            if (FileOpener.GetAvailablePaths(e.Data).Any())
            {
                e.SetDragEffects(DragDropEffects.Copy, DragDropEffects.Link);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// One FileOpener opens every usable dropped path in the order given; an empty set is
        /// ignored.
        /// </summary>
        private void WindowDrop(object sender, DragEventArgs e)
        {
            e.SetHandled();
            var paths = FileOpener.GetAvailablePaths(e.Data);
            if (paths.Length == 0)
            {
                return;
            }

            var fileOpener = new FileOpener(_uiGlobal, this);
            foreach (var path in paths)
            {
                fileOpener.Open(path);
            }
        }

        /// <summary>
        /// Hidden shortcuts that need exactly Ctrl+Alt+Shift; any other modifier set, such as with
        /// the Windows key added, and auto-repeat are ignored. C opens a modeless CommandWindow
        /// owned by this window, and T toggles the subtitle.
        /// </summary>
        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.IsRepeat)
            {
                return;
            }

            if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift))
            {
                return;
            }

            switch (e.Key)
            {
                case Key.C:
                    new CommandWindow(_uiGlobal) { Owner = this }.Show();
                    break;
                case Key.T:
                    _showSubTitle = !_showSubTitle;
                    UpdateWindowTitle();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The first call with true creates the tray icon, its menu and its click handling; later
        /// calls only show or hide that icon. Turning residency off while the window is collapsed
        /// and not in the taskbar calls Quit, so the process does not keep running with nothing
        /// visible.
        /// </summary>
        public void SetResident(bool resident)
        {
            _isResident = resident;
            if (resident && _notifyIcon == null)
            {
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                // The icon comes from a manifest resource in the assembly that defines IStarter.
                // If it is missing, the error is logged and the icon is left without an image.
                var icon = App.GetManifestResourceIcon(typeof(IStarter).Assembly, "Brirarel.Resource.TrayBrirarel.ico");
                if (icon != null)
                {
                    _notifyIcon.Icon = icon;
                }
                else
                {
                    App.WriteErrorLog($"{nameof(SetResident)}() icon error.");
                }

                var menuStrip = new System.Windows.Forms.ContextMenuStrip();
                AddMenu(menuStrip, "開く", ActivateWindow);
                // Closes through Quit with the default cancelable prompt, so pending edits can
                // still stop the exit.
                AddMenu(menuStrip, "終了", () => Quit());
                _notifyIcon.ContextMenuStrip = menuStrip;

                // A left click hides the window when it is visible and not minimized; in every
                // other state it restores and activates the window.
                _notifyIcon.MouseClick += (_, args) =>
                {
                    if (args.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        if (Visibility == Visibility.Visible && WindowState != WindowState.Minimized)
                        {
                            HideToTray();
                        }
                        else
                        {
                            ActivateWindow();
                        }
                    }
                };

                // Copies the current window title into the tooltip right away, because the icon
                // did not exist at the last UpdateWindowTitle.
                UpdateTrayIconTitle();
            }

            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = resident;
            }

            // Checked after the icon update, so the icon is already hidden when the window quits.
            if (!resident && IsHiddenInTray())
            {
                Quit();
            }
        }

        /// <summary>
        /// Adds a text menu item to any WinForms tool strip; clicking it runs the given action.
        /// </summary>
        public static void AddMenu([NotNull] System.Windows.Forms.ToolStrip menuStrip, string text, [NotNull] Action action)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem { Text = text };
            item.Click += delegate { action(); };
            menuStrip.Items.Add(item);
        }

        public string GetDbName()
        {
            // For a demo this is the demo type's display name followed by the demo suffix;
            // otherwise it is the current real database name.
            return AppData.IsDemo ? NameAttribute.GetName(AppData.DemoType) + "デモ" : AppData.GetCurrentRealDbName();
        }

        /// <summary>
        /// Builds the title as "DB - App[ PRO][ (subtitle)]". For example, with name "App", a PRO
        /// restriction, subtitle "Shop" and database "Sales", the result is "Sales - App PRO
        /// (Shop)"; with no database name it is "App PRO (Shop)".
        /// </summary>
        private void UpdateWindowTitle()
        {
            var subTitle = AppData.AppSetting.GetSubTitle();
            var appTitle = MainInfo.AppName + (_uiGlobal.Restriction.IsPro ? " PRO" : "") + (_showSubTitle && !string.IsNullOrEmpty(subTitle) ? " (" + subTitle + ")" : "");

            var dbName = GetDbName();
            Title = string.IsNullOrEmpty(dbName) ? appTitle : dbName + " - " + appTitle;

            UpdateTrayIconTitle();
        }

        /// <summary>
        /// Keeps the tray tooltip equal to the window title whenever an icon exists.
        /// </summary>
        private void UpdateTrayIconTitle()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Text = Title;
            }
        }

        public void UpdateMainMenu()
        {
            _menuData.UpdateMainMenu();
        }

        /// <summary>
        /// Lets the user pick a .ffdb file. Cancelling returns without change, and the result of
        /// OpenDbFile is not used here.
        /// </summary>
        public void OpenDb()
        {
            var filter = $"{MainInfo.AppName}データベース|*.ffdb";
            var open = new OpenFileDialog { FilterIndex = 1, Filter = filter };

            if (open.ShowDialog(this) != true)
            {
                return;
            }

            var path = open.FileName;
            OpenDbFile(path);
        }

        /// <summary>
        /// Prepares the share database when the path encodes one. If this window already holds a
        /// database, it launches another process for the path and returns false. Otherwise it locks
        /// the file and continues in the DataFileLock overload, so true means the database was
        /// loaded into this window.
        /// </summary>
        public bool OpenDbFile(string startUpFilePath)
        {
            var shareParam = ShareDbInfo.ParseStartUpFilePath(startUpFilePath);

            if (shareParam != null)
            {
                var err = DbCreator.PrepareShareDb(shareParam);
                if (err != null)
                {
                    App.WriteErrorLog($"{nameof(OpenDbFile)}(share): " + err);
                    _uiGlobal.ShowMessage("共有DBの準備に失敗：" + err, null);
                    // A share entry that cannot be prepared is dropped from the recent-file list,
                    // so it is not offered again.
                    AppData.RecentFileManager.Remove(startUpFilePath);
                    return false;
                }
            }

            if (_uiGlobal.HasContainer)
            {
                // 既に開いている
                try
                {
                    // Quotes the path so that spaces keep it one command-line argument.
                    StartApp("\"" + startUpFilePath + "\"");
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Normal files are named in the message by their quoted file name; share
                    // databases use a generic label.
                    var caption = shareParam == null ? "\"" + Path.GetFileName(startUpFilePath) + "\" " : "共有DB";
                    _uiGlobal.ShowMessage(caption + " のオープンに失敗しました。", null);
                }
                return false;
            }

            var dataFileLock = new DataFileLock(startUpFilePath, true, true, true);
            // On a failed lock the lock is released, the error is logged and shown, and
            // ActivateOtherProcess is called before returning false.
            if (!dataFileLock.IsSuccess)
            {
                dataFileLock.Dispose();

                App.WriteErrorLog($"{nameof(OpenDbFile)}(lock): " + dataFileLock.ErrorMesssage);
                _uiGlobal.ShowMessage(dataFileLock.ErrorMesssage, MainInfo.AppName);
                dataFileLock.ActivateOtherProcess();
                return false;
            }

            return OpenDbFile(dataFileLock);
        }

        /// <summary>
        /// Launches another copy of the application with arg. When a settings path is set,
        /// "/app:"path"" is prefixed, so a settings file C:\s.json and the argument "D.ffdb" in
        /// quotes give /app:"C:\s.json" "D.ffdb". Process.Start throws Win32Exception on failure,
        /// and callers catch it.
        /// </summary>
        internal static void StartApp(string arg)
        {
            if (!string.IsNullOrEmpty(AppData.AppSettingPath))
            {
                arg = "/app:\"" + AppData.AppSettingPath + "\" " + arg;
            }
            System.Diagnostics.Process.Start(AppData.AppPath, arg);
        }

        /// <summary>
        /// Logs in for share databases, checks the Open permission, records the path, sets up
        /// container and UI, and starts the share connection, residency and CTI. Every false return
        /// disposes dataFileLock first; on success the lock is handed to SetupMain.
        /// </summary>
        public bool OpenDbFile(DataFileLock dataFileLock, Action? startedAction = null)
        {
            var path = dataFileLock.StartUpFilePath;

            UserLoginCheckData? loginCheckData = null;
            var shareDbId = dataFileLock.ShareDbId;
            if (!shareDbId.IsEmpty)
            {
                // startedAction is passed through to the login check for its own use.
                loginCheckData = UserLoginManager.LoginCheck(_uiGlobal, shareDbId, this, startedAction);

                switch (loginCheckData.Result)
                {
                    case UserLoginCheckResult.Success:
                        UpdateLoginUser(loginCheckData.LoginContent.GetSpaceId(), loginCheckData.UserInfo);
                        break;
                    case UserLoginCheckResult.FailOrCancel:
                        dataFileLock.Dispose();
                        return false;
                    case UserLoginCheckResult.DbDeleted:
                        dataFileLock.Dispose();
                        // A database reported as deleted on the server is removed from the recent
                        // list and its resident flag is cleared.
                        DeleteDb(path);
                        return false;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // A local file has no login data, so it runs under SpaceId.Empty.
            var spaceId = loginCheckData?.LoginContent?.GetSpaceId() ?? SpaceId.Empty;

            var spacePermissionsHolder = UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId);
            // The permission check also runs for local files, with the empty space id and an empty
            // share id.
            if (!spacePermissionsHolder.GetDbPermission(DbPermissionType.Open, shareDbId))
            {
                dataFileLock.Dispose();

                _uiGlobal.ShowNotPermittedMessage("DBを開く");
                return false;
            }

            // The path is recorded as current and recent only after login and permission have
            // passed.
            AppData.SetCurrentStartUpFilePath(path);
            AppData.RecentFileManager.Add(path);

            SetupMain(dataFileLock, spaceId, loginCheckData?.DbInfo, loginCheckData?.Permissions, true);
            CompleteLoad();
            SetupUi();

            if (Db.IsShare())
            {
                // Age 0 means nothing has been received yet. The initializer dialog is queued at
                // Loaded priority and is skipped if the Initialized event has already arrived by
                // the time it runs.
                if (Db.Age == 0)
                {
                    _shareDbFirstAccess = true;
                    Dispatcher.BeginInvoke(
                        () =>
                        {
                            if (_shareDbInitialized)
                            {
                                return;
                            }

                            _shareDbInitializer = new ShareDbInitializer(this);
                            _shareDbInitializer.ShowDialog();
                        },
                        DispatcherPriority.Loaded);
                }

                // Starts the connection; its Initialized, Progress and Finalized events arrive in
                // DbConnectHandler.
                Db.Connect(new DbConnectionParam(DbConnectHandler, null, false, loginCheckData?.LoginContent));
            }

            // Residency is stored per file path, so reopening a resident database turns the tray
            // icon back on.
            if (ResidentController.IsResident(path))
            {
                SetResident(true);
            }

            {
                var ctiManager = Main.CtiManager;
                // Connects only when auto-connect is enabled and the manager reports it can
                // connect; the window is brought forward once the connection completes.
                if (ctiManager.CtiSettingData.AutoConnect && ctiManager.CanConnect())
                {
                    ctiManager.Connect(() =>
                    {
                        // 接続完了時
                        Dispatcher.BeginInvoke(ActivateWindow, DispatcherPriority.Loaded);
                    });
                }
            }

            return true;
        }

        private void UpdateLoginUser(SpaceId spaceId, UserInfoResult? userInfo)
        {
            // The user name pane is visible only when user info is present.
            UserNamePane.Visibility = userInfo == null ? Visibility.Collapsed : Visibility.Visible;
            UserNamePane.SetUserInfo(spaceId, userInfo);
        }

        /// <summary>
        /// Handles share connection events; setting e.ExitRequest asks the connection to stop. On
        /// Initialized, success queues the restriction check or ShareDbFirstOpened. A failure after
        /// an earlier successful sync is ignored, while a failure on first access exits and deletes
        /// the database record.
        /// </summary>
        private void DbConnectHandler(DbConnectionEvent e)
        {
            switch (e.Status)
            {
                case DbConnectionStatus.Initialized:
                    // Captured before the flags are cleared, because the failure branch below must
                    // know whether this was the first access.
                    var isFirstFailure = _shareDbFirstAccess;
                    _shareDbInitialized = true;
                    _shareDbFirstAccess = false;
                    CloseShareDbStartDialog();

                    if (e.IsOk)
                    {
                        // The restriction check runs only after a successful sync; a violation
                        // stops the connection and exits with code 6 once any pending error
                        // message is closed.
                        var restrictionException = Main.CheckMainRestriction();
                        if (restrictionException != null)
                        {
                            e.ExitRequest = true;

                            Dispatcher.BeginInvoke(
                                async () =>
                                {
                                    // Waits for a database error box that is still open, so the
                                    // restriction message does not race it.
                                    await WaitIfDbErrorProcessing();

                                    _uiGlobal.ShowRestrictionMessage(restrictionException);
                                    App.RunExit(6, null);
                                },
                                DispatcherPriority.Loaded);
                            return;
                        }

                        Dispatcher.BeginInvoke(ShareDbFirstOpened, DispatcherPriority.Loaded);
                        return;
                    }

                    if (!isFirstFailure)
                    {
                        return;
                    }

                    e.ExitRequest = true;

                    Dispatcher.BeginInvoke(
                        async () =>
                        {
                            // A first-access failure leaves no usable data, so the application
                            // exits with the share-error code and DeleteDbAtExit removes the local
                            // entry.
                            await WaitIfDbErrorProcessing();

                            App.RunExit(App.ExitShareDbError, DeleteDbAtExit);
                        },
                        DispatcherPriority.Loaded);
                    return;

                case DbConnectionStatus.Progress:
                    // Once closing has started, each progress event asks the connection to stop.
                    if (_closing)
                    {
                        e.ExitRequest = true;
                        return;
                    }

                    // During first access the dialog shows progress, so the status bar is updated
                    // only for later syncs.
                    if (!_shareDbFirstAccess)
                    {
                        var msg = GetShareDbUpdateProgressMessage(e.Progress);
                        SetShareDbStatusMessage(msg);
                    }

                    // A false from the dialog's SetProgress stops the connection; with no dialog
                    // the null result is not false, and nothing happens.
                    if (_shareDbInitializer?.SetProgress(e) == false)
                    {
                        e.ExitRequest = true;
                    }
                    break;

                case DbConnectionStatus.Finalized:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Adds a table selector after the first share sync only if every open pane is a start
        /// page, which is also the case when no pane is open.
        /// </summary>
        private void ShareDbFirstOpened()
        {
            // シェアDB初回取得時、スタートページのみ開いている状態であれば
            if (GetMainPanes<Main.MainPanes.IMainPane>().All(p => p is StartPane))
            {
                AddTableSelectorPane();
            }
        }

        /// <summary>
        /// Shown through the dedicated share-progress accessor; a null message, as produced at
        /// completion, is passed on as is.
        /// </summary>
        public void SetShareDbStatusMessage(string msg)
        {
            _statusMessageAccessorSet.ShareDbUpdateProgress.SetMessage(msg, null, false);
        }

        /// <summary>
        /// Maps progress from 0 to 1 to status text. At 0 or below it is the base text alone, 0.42
        /// gives the base text plus " (42%)" in the current culture's percent format, and 1 or more
        /// gives null, so the message is cleared.
        /// </summary>
        private static string? GetShareDbUpdateProgressMessage(double progress)
        {
            const string base_msg = "データ受信中...";
            if (progress <= 0)
            {
                return base_msg;
            }

            if (progress >= 1)
            {
                return null;
            }

            return base_msg + " (" + progress.ToString("P0") + ")";
        }

        /// <summary>
        /// Can be called repeatedly; with no dialog open it only clears the field.
        /// </summary>
        private void CloseShareDbStartDialog()
        {
            _shareDbInitializer?.Close();
            _shareDbInitializer = null;
        }

        public T? GetSidebar<T>()
        {
            // Returns the first sidebar child of type T, or the default value when none is
            // present.
            return SidebarGrid.Children.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Opens a demo database without a file. The callback sets UseDemoData and returns true
        /// only when it was not already set. If a database is already open here, another process is
        /// started and false is returned. On startup the demo is built synchronously; otherwise a
        /// WaitingDialog builds it as a task and calls ShowDemo when it finishes.
        /// </summary>
        public bool OpenDemoDb(DemoType demoType, bool isMultiShop, bool isStartingUp)
        {
            AppData.UpdateAppAction(content =>
            {
                if (content.UseDemoData)
                {
                    return false;
                }

                content.UseDemoData = true;
                return true;
            });

            if (_uiGlobal.HasContainer)
            {
                // 既に開いている
                try
                {
                    StartApp(AppData.GetDemoArg(demoType));
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    var name = NameAttribute.GetName(demoType);
                    var msg = string.Format("{0}デモデータのオープンに失敗しました。", name);
                    _uiGlobal.ShowMessage(msg, null);
                }
                return false;
            }

            AppData.DemoType = demoType;

            // There is no file lock and load is false, so the container starts empty and the demo
            // data fills it.
            SetupMain(null, SpaceId.Empty, null, null, false);
            if (isStartingUp)
            {
                var demoData = CreateDemoData();
                ShowDemo(demoData, demoType);
            }
            else
            {
                var demoName = NameAttribute.GetName(demoType);
                var option = new WaitingDialog.Option
                {
                    Message = demoName + "デモ準備中．．．",
                    FinalAction = demoData => ShowDemo((DemoData)demoData, demoType),
                };

                WaitingDialog.OpenWithTask(CreateDemoData, this, option);
            }

            // Navigation is started at Background priority, after the demo panes have been queued.
            Dispatcher.BeginInvoke(_navigationManager.Start, DispatcherPriority.Background);
            return true;

            // Fills the container with demo data and completes loading with formula conversion; it
            // runs on the WaitingDialog task when not starting up.
            DemoData CreateDemoData()
            {
                var demo_data = DemoData.CreateData(Main, demoType, isMultiShop, _uiGlobal.LookupZipAddress);
                CompleteLoad(true);
                return demo_data;
            }
        }

        internal void AddPaneAndFocusNode(long newAge, ITable table)
        {
            // Does nothing when the table-list sidebar is not shown.
            var sidebar = this.GetSidebar<TableListSidebar>();
            sidebar?.AddPaneAndFocusNode(newAge, table);
        }

        /// <summary>
        /// Shows the demo UI: record lists for the Order and Reservation tables when they exist,
        /// then the demo type's default table. Afterwards it expands the table list, may open the
        /// CTI simulator, and posts a lowest-priority notice that demo data is not saved.
        /// </summary>
        private void ShowDemo(DemoData demoData, DemoType demoType)
        {
            SetupUi();

            var tableList = this.GetSidebar<TableListSidebar>();
            if (tableList != null)
            {
                using (Db.BeginAccessLock())
                {
                    var added = false;

                    // A missing table is skipped silently; added records whether at least one demo
                    // pane was opened.
                    void AddPane(CreationTable tableType)
                    {
                        var table = Db.FindTable(tableType.Name());
                        if (table == null)
                        {
                            return;
                        }

                        AddRecordListPane(table,
                            paneContent: MainPaneContent.CreateRecordList(
                                table,
                                demoData.GetFilterContent(tableType),
                                demoData.GetAggregateContent(tableType)
                            )
                        );
                        added = true;
                    }

                    AddPane(CreationTable.Order);
                    AddPane(CreationTable.Reservation);

                    var defaultTable =
                        Db.FindTable(DemoData.GetDefaultTableType(demoType).Name());
                    if (defaultTable != null)
                    {
                        // added is passed as nextPane, so the default table's pane is placed after
                        // the demo panes when any exist.
                        var pane = AddRecordListPaneDetail(defaultTable, false, null, null, added);
                        // Activation is deferred to Loaded priority so the new pane and the
                        // sidebar node are selected after layout.
                        Dispatcher.BeginInvoke(() =>
                        {
                            pane.Activate();
                            tableList.ActivateNode(defaultTable.Id);
                        }, DispatcherPriority.Loaded);
                    }
                }

                tableList.ExpandAllNodes();
            }

            if (demoData.Data.UseCti)
            {
                Dispatcher.BeginInvoke(Main.CtiManager.OpenSimulator, DispatcherPriority.Loaded);
            }

            _statusManager.LowestPriorityAccessor.SetMessageUrl(
                "デモデータは保存されません。共有は可能です。実運用時はまずデータベースを作成して下さい。",
                "https://www.app-site.example/i/first/", true);
        }

        /// <summary>
        /// Creates and registers the MainContainer, sets up its UI, and subscribes to database
        /// errors, info, edit-lock loss, user-info and permission updates. The last two are sent to
        /// the dispatcher with the spaceId captured at setup. A RestrictionException shows a
        /// restriction box and exits with the cannot-load code.
        /// </summary>
        internal void SetupMain(DataFileLock? dataFileLock, SpaceId spaceId,
            UserControlDbInfoContent? userControlDbInfo,
            UserPermissions? permissions, bool load)
        {
            // Records the lock for the application's setup info before the container is built.
            App.SetSetupInfo(dataFileLock);

            try
            {
                var mc = new MainContainer(dataFileLock, _uiGlobal.Restriction, _uiGlobal.TelNoSplitter, _uiGlobal.WindowChecker, load, null, userControlDbInfo, permissions?.Db)
                    { SpaceId = spaceId };
                _uiGlobal.SetContainer(mc);

                mc.SetupUi(_uiGlobal);

                Db.ErrorOccurred += DbErrorOccurred;
                Db.InfoNotified += DbInfoNotified;
                Db.EditLockLost += DbEditLockLost;
                Db.UserInfoUpdated += (_, args) =>
                {
                    BeginInvokeAction(() => { UpdateUserInfo(spaceId, args.UserInfo); });
                };
                Db.PermissionsUpdated += (_, _) => { BeginInvokeAction(() => { UpdatePermissions(spaceId); }); };

                // Any change to conditional formatting refreshes every open record list.
                mc.ConditionalFormattingManager.ContentChanged += (_, _) => { RefreshRecordListPanes(); };

                // CTI errors are reported through a dedicated status accessor.
                mc.CtiManager.ErrorStatusAccessor = _statusMessageAccessorSet.CtiErrorStatus;
            }
            catch (RestrictionException ex)
            {
                RestrictionMessageBox.Show(_uiGlobal, ex);
                App.RunExit(App.ExitCannotLoadDb);
            }
        }

        private void BeginInvokeAction(Action action)
        {
            // Queued at the dispatcher's default Normal priority.
            Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Stores the new user info; if the name pane reports a change, permissions are checked
        /// again.
        /// </summary>
        private void UpdateUserInfo(SpaceId spaceId, UserInfoResult userInfo)
        {
            UserLoginManager.UpdateUserInfo(spaceId, userInfo);
            if (UserNamePane.UpdateUserInfo(spaceId, userInfo))
            {
                UpdatePermissions(spaceId);
            }
        }

        /// <summary>
        /// Events for another space are ignored. The login check is run again; if both the space
        /// and the database permissions are unchanged, nothing happens. Otherwise a restart message
        /// is shown and Quit(false) closes with a Yes/No-only commit prompt.
        /// </summary>
        private void UpdatePermissions(SpaceId spaceId)
        {
            if (spaceId != Main.SpaceId)
            {
                return;
            }

            var spacePermissionsHolder = UserLoginManager.GetLoginUserSpacePermissionsHolder(spaceId);
            try
            {
                // The callback throws NotSupportedException, so if LoginCheck invokes it, the
                // catch below shows the re-login message.
                var userLoginCheckData = UserLoginManager.LoginCheck(_uiGlobal, Db.ShareDbId, this,
                    () => throw new NotSupportedException());
                if (spacePermissionsHolder.EqualsContent(userLoginCheckData.Permissions?.Space) &&
                    Main.DbPermissions.EqualsContent(userLoginCheckData.Permissions?.Db))
                {
                    return;
                }

                _uiGlobal.ShowMessage("アクセス権が更新されました。Brirarel を再起動して下さい。");
            }
            catch (NotSupportedException)
            {
                _uiGlobal.ShowMessage("再度ログインが必要です。Brirarel を再起動して下さい。");
            }

            Quit(false);
        }

        private void CompleteLoad(bool convertCalculationFormula = false) => Db.CompleteLoad(convertCalculationFormula);

        /// <summary>
        /// Publishes a new waiter before queueing the message, so exit paths that call
        /// WaitIfDbErrorProcessing wait until the box is closed. After the box, the waiter is
        /// released, and when e.ShouldExit is set the application exits with the matching final
        /// action.
        /// </summary>
        internal void DbErrorOccurred(object? _, DbErrorEventArg e)
        {
            SetDbErrorProcessing(new StatusWaiter<bool>());

            CloseShareDbStartDialog();
            Dispatcher.BeginInvoke(() =>
            {
                // A restoration uses its own caption and a fixed restart message instead of
                // e.Message.
                var caption = e.IsRestoration ? "DBリストア" : "DBエラー";
                var msg = e.IsRestoration ? "データベースがリストアされました。Brirarel を再起動します。" : e.Message;

                ShowMessage(_uiGlobal, msg, caption, this, e.ResponseOption);

                SetDbErrorProcessing(null);

                if (e.ShouldExit)
                {
                    var finalAction = GetFinalAction(e);
                    App.RunExit(App.ExitFatalDbError, finalAction);
                }
            });
        }

        /// <summary>
        /// Responses that report the free space limit as exceeded get the paid-space link box;
        /// every other message uses a plain OK box.
        /// </summary>
        public static void ShowMessage(UiGlobal uiGlobal, string message, string caption, Window? ownerWindow, DbResponseOption? responseOption)
        {
            if (responseOption?.IsFreeSpaceLimitOver == true)
            {
                PaySpaceLinkMessageBox.Show(uiGlobal, message, ownerWindow);
                return;
            }

            uiGlobal.ShowMessage(message, caption, MessageBoxButton.OK, ownerWindow);
        }

        private void DbInfoNotified(object sender, DbInfoEventArg e)
        {
            // Empty statuses are ignored; the text and click action are built before dispatching,
            // so the lambda only displays them.
            if (!string.IsNullOrEmpty(e.Status))
            {
                var statusBuf = new StringBuilder(e.Status);
                GetClickAction(e, out var clickAction, statusBuf);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetStatusMessage(StatusMessageType.AppInfo, statusBuf.ToString(), clickAction, true);
                }));
            }
        }

        /// <summary>
        /// Only OpenShareManagement gives a click action, which opens the share space window, and
        /// appends a click hint to the text. Every other type leaves the action null and the text
        /// unchanged.
        /// </summary>
        private void GetClickAction(DbInfoEventArg arg, [CanBeNull] out Action action, StringBuilder statusBuf)
        {
            action = null;
            switch (arg.ActionType)
            {
                case DbInfoStatusActionType.None:
                    break;
                case DbInfoStatusActionType.OpenShareManagement:
                    action = () => ShareManager.OpenShareSpaceWindow(_uiGlobal, this);
                    statusBuf.Append(" (クリックで共有管理を開く)");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Deletion takes precedence over restoration; with neither, exit runs no extra action.
        /// </summary>
        private static Action? GetFinalAction(DbErrorEventArg e)
        {
            if (e.IsDbDeleted)
            {
                return DeleteDbAtExit;
            }

            if (e.IsRestoration)
            {
                return RenewDbAtExit;
            }

            return null;
        }

        private static void DeleteDbAtExit()
        {
            DeleteDb(AppData.CurrentStartUpFilePath);
        }

        /// <summary>
        /// Empty paths are ignored. Otherwise the entry is deleted through the recent-file manager,
        /// removed from the list, and its resident flag is cleared.
        /// </summary>
        private static void DeleteDb(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            AppData.RecentFileManager.Delete(path, true, true);
            AppData.RecentFileManager.Remove(path);
            ResidentController.ClearResident(path);
        }

        /// <summary>
        /// Deletes the recent entry for the current path, then starts the application again with
        /// that path; a failure to start is swallowed.
        /// </summary>
        private static void RenewDbAtExit()
        {
            var path = AppData.CurrentStartUpFilePath;

            if (!string.IsNullOrEmpty(path))
            {
                AppData.RecentFileManager.Delete(path, true, true);
            }

            try
            {
                StartApp("\"" + path + "\"");
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Any previous waiter is notified with true before it is replaced, so nothing stays
        /// blocked on an old error.
        /// </summary>
        private void SetDbErrorProcessing(StatusWaiter<bool>? statusWaiter)
        {
            lock (_dbErrorProcessingLock)
            {
                _dbErrorProcessing?.Notify(true);
                _dbErrorProcessing = statusWaiter;
            }
        }

        /// <summary>
        /// Takes a snapshot of the waiter under the lock and awaits outside it, because C# does not
        /// allow await inside a lock body.
        /// </summary>
        private async Task WaitIfDbErrorProcessing()
        {
            StatusWaiter<bool>? statusWaiter;
            lock (_dbErrorProcessingLock)
            {
                statusWaiter = _dbErrorProcessing;
            }

            if (statusWaiter != null)
            {
                await statusWaiter.WaitAsync();
            }
        }

        /// <summary>
        /// Shows the hidden parts, fills the status tray, requests the table-list sidebar and
        /// refreshes title and menu. When a saved layout exists, every pane without uncommitted
        /// data is closed before LoadMainLayout restores the saved arrangement; panes with pending
        /// edits are kept.
        /// </summary>
        internal void SetupUi()
        {
            ShowParts(true);
            CreateStatusTray();

            SwitchSidebar(SidebarType.TableList);
            UpdateWindowTitle();
            UpdateMainMenu();

            if (Main.LayoutKeeper.HasMainLayout)
            {
                foreach (var pane in _contentManger.GetContents<Main.MainPanes.IMainPane>())
                {
                    if ((pane as IDataEditable)?.HasDataToCommit() == true)
                    {
                        continue;
                    }

                    CloseContent(pane);
                }

                Main.LayoutKeeper.LoadMainLayout(this, SidebarSplitter, _contentManger, Main.DbPermissions);
            }
        }

        /// <summary>
        /// Sets the sidebar button state together with the visibility of the sidebar, splitter and
        /// left status item.
        /// </summary>
        private void ShowParts(bool b)
        {
            SidebarButton.IsChecked = b;

            var v = b ? Visibility.Visible : Visibility.Collapsed;
            SidebarGrid.Visibility = v;
            SidebarSplitter.Visibility = v;
            LeftPartsStatusBarItem.Visibility = v;
        }

        /// <summary>
        /// Adds the share, CTI and resident items to the status tray. The resident callback
        /// captures the current path and, on the dispatcher, re-reads its state to update both the
        /// tray icon and the status item.
        /// </summary>
        private void CreateStatusTray()
        {
            var path = AppData.CurrentStartUpFilePath;
            var shareItem = Main.ShareManager.GetStatusTrayItem();
            StatusTrayPanel.Children.Add(shareItem);

            var ctiPanel = Main.CtiManager.GetStatusTrayPanel();
            StatusTrayPanel.Children.Add(ctiPanel);

            var residentIem = ResidentController.GetStatusItem(_uiGlobal, this, path);
            StatusTrayPanel.Children.Add(residentIem.TrayItem);
            AppData.SetResidentStatusChanged((sender, args) =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    var resident = ResidentController.IsResident(path);
                    SetResident(resident);
                    residentIem.UpdateTray(resident);
                }));
            });
        }

        /// <summary>
        /// Acts as a toggle. Asking for the sidebar that is already visible hides it. Otherwise the
        /// sidebar is rebuilt only if its type differs from the last one, and the button is
        /// checked. For example, with the table list visible, one call hides it and a second call
        /// shows the existing instance again.
        /// </summary>
        public void SwitchSidebar(SidebarType sidebarType)
        {
            if (IsVisibleSidebar(sidebarType))
            {
                SidebarButton.IsChecked = false;
                return;
            }

            if (_sidebarType != sidebarType)
            {
                _sidebarType = sidebarType;

                var sidebar = CreateSidebar(sidebarType);
                SidebarGrid.Children.Clear();
                SidebarGrid.Children.Add(sidebar);
            }

            SidebarButton.IsChecked = true;
        }

        /// <summary>
        /// TableList is the only type handled; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        private UIElement CreateSidebar(SidebarType sidebarType)
        {
            if (sidebarType == SidebarType.TableList)
            {
                return new TableListSidebar(_uiGlobal, this);
            }

            throw new ArgumentOutOfRangeException(nameof(sidebarType));
        }

        public bool IsVisibleSidebar(SidebarType sidebarType)
        {
            // True only when the sidebar button is checked and the given type is the current one.
            return SidebarButton.IsChecked == true && _sidebarType == sidebarType;
        }

        public ContentPane AddStartPane(TabGroupPane? tabGroupPane = null)
        {
            var pane = new Main.MainPanes.Start.StartPane();

            // The pane is added before Initialize. A null tabGroupPane leaves placement to the
            // content manager.
            var result = _contentManger.AddContent(pane, pane.PageName, false, tabGroupPane);
            pane.Initialize(_uiGlobal, this);

            return result;
        }

        public ContentPane AddTableSelectorPane(TabGroupPane? tabGroupPane = null)
        {
            var pane = new Main.MainPanes.TableSelector.TableSelectorPane();

            var result = _contentManger.AddContent(pane, pane.PageName, false, tabGroupPane);
            pane.Initialize(_uiGlobal, this);

            return result;
        }

        /// <summary>
        /// Returns null and shows a not-permitted message when the table is not visible in table
        /// format under the current database permissions.
        /// </summary>
        public ContentPane? AddRecordListPane(ITable table, bool floating = false, Action<object>? initAction = null, IRecordListPaneParam? paneContent = null)
        {
            if (!Main.DbPermissions.IsTableVisible(table.Id, RecordDisplayFormat.Table))
            {
                _uiGlobal.ShowNotPermittedMessage("「" + table.Name + "」テーブル");
                return null;
            }

            return AddRecordListPaneDetail(table, floating, initAction, paneContent);
        }

        /// <summary>
        /// Uses the supplied content or the table's stored layout. A floating pane hands Init to
        /// the content manager as its float action; a docked pane runs Init right after it is
        /// added. initAction runs last, after the content is set.
        /// </summary>
        private ContentPane AddRecordListPaneDetail(ITable table, bool floating = false, Action<object>? initAction = null, IRecordListPaneParam? paneContent = null, bool nextPane = false)
        {
            var pane = new Main.MainPanes.RecordList.RecordListPane();
            var recordListPaneContent = paneContent != null ? (Main.MainPanes.RecordList.IRecordListPaneContent)paneContent : GetBaseLayoutContent(table.Id);

            void Init()
            {
                pane.Initialize(_uiGlobal, this, table, recordListPaneContent);
                pane.SetContent(recordListPaneContent);
                initAction?.Invoke(pane);
            }

            var floatAction = floating ? (Action)Init : null;

            var result = _contentManger.AddContentDetail(pane, table.Name, floating, null, floatAction, nextPane);
            if (!floating)
            {
                Init();
            }

            return result;
        }

        private Main.MainPanes.RecordList.IRecordListPaneContent GetBaseLayoutContent(TableId tableId)
        {
            return Main.TableLayoutManager.GetLayoutContent(tableId);
        }

        /// <summary>
        /// Replaces oldPane, or the active content when none is given, with a new record list for
        /// table. If the content manager refuses the switch, nothing is initialized.
        /// </summary>
        public void SwitchToRecordListPane(ITable table, Main.MainPanes.IMainPane? oldPane = null, Main.MainPanes.RecordList.IRecordListPaneContent? paneContent = null)
        {
            if (!Main.DbPermissions.IsTableVisible(table.Id, RecordDisplayFormat.Table))
            {
                _uiGlobal.ShowNotPermittedMessage("「" + table.Name + "」テーブル");
                return;
            }

            var pane = new Main.MainPanes.RecordList.RecordListPane();

            // ページを切り替え
            var res = oldPane == null ? _contentManger.SwitchActiveContent(pane, table.Name) : _contentManger.SwitchContent(oldPane, pane, table.Name);
            if (!res)
            {
                return;
            }

            // ページ初期化
            var content = paneContent ?? GetBaseLayoutContent(table.Id);

            pane.Initialize(_uiGlobal, this, table, content);
            pane.SetContent(content);

            UpdateMainPaneStatusMessage();
        }

        private void UpdateMainPaneStatusMessage()
        {
            // The main-pane message is cleared whenever the active pane sets no status message of
            // its own, including when no main pane is active.
            if (GetActiveMainPane()?.SetMainPaneStatusMessage() != true)
            {
                SetStatusMessage(StatusMessageType.MainPaneInfo, null, null, false);
            }
        }

        /// <summary>
        /// Calls Refresh on every open record list pane.
        /// </summary>
        private void RefreshRecordListPanes()
        {
            foreach (var pane in GetMainPanes<Main.MainPanes.RecordList.RecordListPane>())
            {
                pane.Refresh();
            }
        }

        public Main.MainPanes.IMainPane? GetActiveMainPane()
        {
            return _contentManger.GetActiveContent() as Main.MainPanes.IMainPane;
        }

        public T[] GetMainPanes<T>() where T : Main.MainPanes.IMainPane
        {
            return _contentManger.GetContents<T>();
        }

        public bool HasActiveContent()
        {
            return _contentManger.GetActiveContent() != null;
        }

        /// <summary>
        /// Returns false when nothing is active; otherwise it returns the content manager's close
        /// result.
        /// </summary>
        public bool CloseActiveContent()
        {
            var content = _contentManger.GetActiveContent();
            if (content == null)
            {
                return false;
            }

            return CloseContent(content);
        }

        public bool CloseContent(object content)
        {
            return _contentManger.CloseContent(content);
        }

        /// <summary>
        /// Disposes a removed main pane; content that is not a main pane becomes null and is
        /// skipped.
        /// </summary>
        private void MainContentRemoved(object? sender, ContentEventArgs e)
        {
            DisposeMainPane(e.Content as Main.MainPanes.IMainPane);
        }

        /// <summary>
        /// A single tab closing uses the same commit prompt as application exit, but without a
        /// caption and without committing global data.
        /// </summary>
        private void MainContentClosing(object sender, ContentCancelEventArgs e)
        {
            var mainPane = e.Content as Main.MainPanes.IMainPane;
            MainContentsClosing(null, false, e, mainPane!);
        }

        /// <summary>
        /// The new-tab button opens a table selector when a database is loaded, otherwise a start
        /// page.
        /// </summary>
        private void NewTabClick(object sender, TabGroupEventArgs e)
        {
            if (_uiGlobal.HasContainer)
            {
                AddTableSelectorPane(e.TabGroup);
            }
            else
            {
                AddStartPane(e.TabGroup);
            }
        }

        /// <summary>
        /// Sent to the dispatcher; refreshes the title and notifies every main pane of the new
        /// share name.
        /// </summary>
        private void ShareNameChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdateWindowTitle();
                foreach (var item in _contentManger.GetContents<Main.MainPanes.IMainPane>())
                {
                    item.ShareNameChanged();
                }
            });
        }

        public void SetStatusMessage(StatusMessageType messageType, string? message, Action? action, bool canClose)
        {
            var accessor = _statusMessageAccessorSet.GetStatusMessageAccessor(messageType);
            // A top-priority message is always reset to null first, so the new text is set on a
            // cleared accessor.
            if (messageType == StatusMessageType.TopPriority)
            {
                accessor.SetMessage(null, null, false);
            }

            accessor.SetMessage(message, action, canClose);
        }

        /// <summary>
        /// Sent to the dispatcher, because the activation request may come from outside the UI
        /// thread.
        /// </summary>
        private void ActivatedHandler(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(ActivateWindow);
        }

        /// <summary>
        /// Makes the window visible again before activating it, because a collapsed window cannot
        /// take focus.
        /// </summary>
        private void ActivateWindow()
        {
            OpenFromTray();
            Activate();
        }

        // アイコンから開く
        private void OpenFromTray()
        {
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;

            if (WindowState == WindowState.Minimized)
            {
                Dispatcher.BeginInvoke((Action)(() => { WindowState = WindowState.Normal; }));
            }
        }

        // トレイに入れる
        private void HideToTray()
        {
            Visibility = Visibility.Collapsed;
            ShowInTaskbar = false;
        }

        private bool IsHiddenInTray()
        {
            return Visibility == Visibility.Collapsed && !ShowInTaskbar;
        }

        /// <summary>
        /// Clears residency and sets cancelability only for the length of Close, so WindowClosing
        /// really closes instead of hiding. finally restores both values whether the close
        /// completes, is cancelled or throws.
        /// </summary>
        public void Quit(bool isCancelable = true)
        {
            var resident = _isResident;
            try
            {
                _isResident = false;
                _cancelableQuitting = isCancelable;
                Close();
            }
            finally
            {
                _isResident = resident;
                _cancelableQuitting = true;
            }
        }

        /// <summary>
        /// A resident window is hidden, never closed. Otherwise every main pane, plus global data,
        /// goes through the commit prompt, and _closing is set only when the close was not
        /// cancelled.
        /// </summary>
        private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isResident)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }

            if (MainContentsClosing("終了", true, e, _contentManger.GetContents<Main.MainPanes.IMainPane>()))
            {
                _closing = true;
            }
        }

        /// <summary>
        /// Prompts when there is global data on application exit or any given pane has uncommitted
        /// data. No closes without committing. Yes commits, and a failure cancels when allowed and
        /// shows the error if there is one. Cancel cancels. When cancelling is not allowed, every
        /// answer lets the close go on. It returns false only after setting e.Cancel.
        /// </summary>
        private bool MainContentsClosing(string caption, bool isAppExit, System.ComponentModel.CancelEventArgs e, params Main.MainPanes.IMainPane[] mainPanes)
        {
            // 終了時に限りあらゆるデータをコミット
            if ((isAppExit && _uiGlobal.HasDataToCommit()) || HasDataToCommit(mainPanes))
            {
                var isCancelable = _cancelableQuitting;
                var buttons = isCancelable ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo;
                var res = _uiGlobal.ShowMessage("編集中のデータがあります。確定しますか？", caption, buttons);
                switch (res)
                {
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Yes:
                        var editingResult = CommitEditingData(isAppExit, mainPanes);
                        if (!editingResult.IsSuccess)
                        {
                            if (isCancelable)
                            {
                                e.Cancel = true;
                            }

                            if (editingResult.IsError)
                            {
                                _uiGlobal.ShowError(editingResult, caption, this);
                            }

                            if (isCancelable)
                            {
                                return false;
                            }
                        }

                        break;
                    default:
                        if (isCancelable)
                        {
                            e.Cancel = true;
                            return false;
                        }

                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Sent to the dispatcher at Loaded priority; the UI context is told first, then every
        /// editable pane.
        /// </summary>
        private void DbEditLockLost(object _, EventArgs __)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _uiGlobal.LostEditLock();

                LostEditLock(_contentManger.GetContents<Main.MainPanes.IMainPane>());
            }, DispatcherPriority.Loaded);
        }

        public bool IsRecordListActive()
        {
            // True only when the active content is a record list pane.
            return GetActiveRecordListPane() != null;
        }

        /// <summary>
        /// Returns false when the active content is not a record list; the record helpers below do
        /// nothing in that case.
        /// </summary>
        public bool IsOpenedFilterPane()
        {
            var paneContent = GetActiveRecordListPane();
            if (paneContent == null)
            {
                return false;
            }

            return paneContent.IsOpenedFilterPane();
        }

        public void SwitchFilterPane()
        {
            var paneContent = GetActiveRecordListPane();
            if (paneContent == null)
            {
                return;
            }

            paneContent.SwitchFilterPane();
        }

        public void AddRecord()
        {
            GetActiveRecordListPane()?.OpenNewCard();
        }

        public void DuplicateRecords(string caption)
        {
            GetActiveRecordListPane()?.DuplicateRecords(caption);
        }

        public void DeleteRecords()
        {
            GetActiveRecordListPane()?.DeleteRecords();
        }

        public void OrderRecords()
        {
            // Starts record ordering with an empty record id and false as the second argument.
            GetActiveRecordListPane()?.BeginRecordOrder(RecordId.Empty, false);
        }

        public void SelectAllRecords()
        {
            GetActiveRecordListPane()?.SelectAllRecords();
        }

        public void FixRecord(bool isFixed)
        {
            GetActiveRecordListPane()?.FixRecord(isFixed);
        }

        public ITable? GetActiveTable()
        {
            var paneContent = GetActiveRecordListPane();
            return paneContent?.Table;
        }

        public Main.MainPanes.RecordList.RecordListPane? GetActiveRecordListPane()
        {
            return _contentManger.GetActiveContent() as Main.MainPanes.RecordList.RecordListPane;
        }

        /// <summary>
        /// Panes that are not IDataEditable count as having nothing to commit.
        /// </summary>
        private static bool HasDataToCommit(params Main.MainPanes.IMainPane[] mainPanes)
        {
            return mainPanes.Any(pane => (pane as IDataEditable)?.HasDataToCommit() == true);
        }

        /// <summary>
        /// Only panes implementing IDataEditable are told that the edit lock is lost.
        /// </summary>
        private static void LostEditLock(params Main.MainPanes.IMainPane[] mainPanes)
        {
            foreach (var pane in mainPanes)
            {
                (pane as IDataEditable)?.LostEditLock();
            }
        }

        /// <summary>
        /// Runs the commit inside a modal WaitingDialog. ShowDialog blocks until
        /// CommitEditingDataAsync calls Exit, and the result is then read from dialog.Result.
        /// </summary>
        private EditingResult CommitEditingData(bool isAppExit, params Main.MainPanes.IMainPane[] mainPanes)
        {
            var dialog = new WaitingDialog { Owner = this };
            dialog.Action = async () => await CommitEditingDataAsync(dialog, isAppExit, mainPanes);
            dialog.ShowDialog();

            return dialog.Result as EditingResult;
        }

        /// <summary>
        /// On application exit, global data is committed first. Then each committable pane is
        /// committed in order, stopping at the first failure: that pane is activated so it is in
        /// view, and the failure is returned. Panes that are not committable are skipped.
        /// </summary>
        private async Task CommitEditingDataAsync(WaitingDialog dialog, bool isAppExit, IEnumerable<Main.MainPanes.IMainPane> mainPanes)
        {
            if (isAppExit)
            {
                var ar = await _uiGlobal.CommitAllAsync();
                if (!ar.IsSuccess)
                {
                    dialog.Exit(ar);
                    return;
                }
            }

            foreach (var mainPane in mainPanes)
            {
                if (mainPane is IDataCommittable dataCommittable)
                {
                    var r = await dataCommittable.CommitDataAsync();
                    if (!r.IsSuccess)
                    {
                        _contentManger.ActivateContent(mainPane);
                        dialog.Exit(r);
                        return;
                    }
                }
            }

            dialog.Exit(EditingResult.Success());
        }

        #region LayoutKeeper

        /// <summary>
        /// Null without a container, so layout saving is a no-op before any database has been
        /// opened.
        /// </summary>
        [CanBeNull]
        private LayoutKeeper? GetLayoutKeeper()
        {
            if (!HasMainContainer)
            {
                return null;
            }

            return Main.LayoutKeeper;
        }

        public void SaveMainLayout()
        {
            var layoutKeeper = GetLayoutKeeper();
            if (layoutKeeper == null)
            {
                return;
            }

            layoutKeeper.SaveMainLayout(this, SidebarSplitter, _contentManger);
        }

        #endregion

        #region Quit

        /// <summary>
        /// Saves the layout before the panes are disposed, because saving reads the current panes.
        /// A using block on the icon disposes it, or does nothing when it is null, while the field
        /// is cleared.
        /// </summary>
        private void UiGlobalDisposing(object sender, EventArgs e)
        {
            SaveMainLayout();

            foreach (var pane in _contentManger.GetContents<Main.MainPanes.IMainPane>())
            {
                DisposeMainPane(pane);
            }

            using (_notifyIcon)
            {
                _notifyIcon = null;
            }
        }

        /// <summary>
        /// Null-safe, so removals of content that is not a main pane pass through harmlessly.
        /// </summary>
        private static void DisposeMainPane(Main.MainPanes.IMainPane? mainPane)
        {
            mainPane?.Dispose();
        }

        #endregion

        internal void DumpTab()
        {
        }
    }
}
