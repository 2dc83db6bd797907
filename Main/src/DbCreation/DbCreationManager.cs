/*
 * Provides the entry points for creating a new database, either from the menu with Start or from a
 * file with StartFromFile. Creation runs only in an instance with no open container. When a
 * database is open, another instance of the app is launched with either a marker argument or the
 * quoted file path, and StartFromFile treats that marker as a request to run Start. Each flow
 * builds a WindowTransitionStack wired to NextAction and ClosedAction. Transaction-holding pages
 * lead to the final window, and the final window leads to setting up the UI and opening the main
 * table. Closing early with a container present ends the app.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using DataStructure;
using Infragistics.Windows.DockManager;
using Main.FileExchange.TableMaking;
using Main.Sidebars.TableList;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Log;
using WebApiCommon.ShareSpace;

namespace Main.DbCreation
{
    internal class DbCreationManager
    {
        private const string Caption = "DBの新規作成";

        /// <summary>
        /// Marker argument passed to a new instance. StartFromFile compares the path against it to
        /// tell a plain creation request from a real file.
        /// </summary>
        private const string DbCreationStartFile = "*type:db-creation.txt";

        private static readonly Logger Log = Logger.Get(nameof(DbCreationManager));

        private readonly UiGlobal _uiGlobal;
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Set only once the final window has completed, and read by ClosedAction to tell success
        /// from abandonment.
        /// </summary>
        private bool _isCompleted;

        private IDatabase Db => _uiGlobal.Db;

        public DbCreationManager(UiGlobal uiGlobal, MainWindow mainWindow)
        {
            _uiGlobal = uiGlobal;
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Sets up the main window with an empty space when no container exists yet, and does
        /// nothing otherwise. It is called before any creation method runs.
        /// </summary>
        public static void PrepareMainContainer(UiGlobal uiGlobal)
        {
            if (uiGlobal.HasContainer) return;

            uiGlobal.GetWindow<MainWindow>()
                .SetupMain(null, SpaceId.Empty, null, null, false);
        }

        public void Start()
        {
            // An open database blocks creation here, so the user is offered a fresh instance
            // instead. A Win32Exception from launching it is reported as a message.
            if (_uiGlobal.HasContainer)
            {
                var message = "この機能はデータベースを開いていない Brirarel で実行する必要があります。別の Brirarel を起動しますか？";
                if (_uiGlobal.ShowMessage(message, Caption, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    try
                    {
                        MainWindow.StartApp(DbCreationStartFile);
                    }
                    catch (Win32Exception)
                    {
                        _uiGlobal.ShowMessage("Brirarel の起動に失敗しました。", Caption);
                    }
                }

                return;
            }

            var windowTransitionStack = new WindowTransitionStack(_mainWindow)
            {
                NextActionFunc = NextAction,
                ClosedAction = ClosedAction
            };
            var window = new DbCreationStartWindow(_uiGlobal, windowTransitionStack);
            windowTransitionStack.SetWindowIcon(window.Icon);
            windowTransitionStack.OpenWindow(window);
        }

        public void StartFromFile(string path, bool confirm = false)
        {
            if (path == DbCreationStartFile)
            {
                Start();
                return;
            }

            // The optional confirmation comes before the file-type check, so a cancelled prompt
            // never reports an unsupported file.
            if (confirm &&
                _uiGlobal.ShowMessage($"指定のファイルからデータベースを作成しますか？\n({path})", Caption,
                    MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return;
            }

            if (!TableMakingController.IsDbMakingFilePath(path))
            {
                _uiGlobal.ShowMessage($"指定のファイルからはデータベースを作成出来ません。\n({path})", Caption);
                return;
            }

            if (_uiGlobal.HasContainer)
            {
                try
                {
                    // The path is quoted so it stays one argument even when it contains spaces.
                    MainWindow.StartApp($"\"{path}\"");
                }
                catch (Win32Exception)
                {
                    _uiGlobal.ShowMessage($"指定のファイルが開けません。\n({path})", Caption);
                }

                return;
            }

            PrepareMainContainer(_uiGlobal);

            var windowTransitionStack = new WindowTransitionStack(_mainWindow)
            {
                NextActionFunc = NextAction,
                ClosedAction = ClosedAction
            };
            var controller = new TableMakingController(_uiGlobal);
            controller.StartFromFile(windowTransitionStack, path);
        }

        /// <summary>
        /// A page holding a transaction is followed by the final window, and false is returned
        /// after opening it. For the final window, the UI is set up, the main table opened and
        /// completion recorded. Returning true lets the final window close itself.
        /// </summary>
        private bool NextAction(WindowTransitionStack stack, Window sourceWindow)
        {
            if (sourceWindow is ITransactionHolder transactionHolder)
            {
                var window = new DbCreationFinalWindow(_uiGlobal, stack, transactionHolder);
                stack.OpenWindow(window);
                return false;
            }

            if (sourceWindow is DbCreationFinalWindow finalWindow)
            {
                _mainWindow.SetupUi();
                var table = finalWindow.GetMainTable();
                OpenTable(table);
                _isCompleted = true;
                return true;
            }

            return true;
        }

        [SuppressMessage("Reliability", "CA2000:スコープを失う前に IDisposable オブジェクトを破棄してください",
            Justification = "<保留中>")]
        private void OpenTable(ITable? table)
        {
            var tableList = _mainWindow.GetSidebar<TableListSidebar>();
            if (tableList == null) return;

            using (Db.BeginAccessLock())
            {
                if (table == null) return;

                ContentPane? pane = _mainWindow.AddRecordListPane(table, false);
                if (pane == null) return;

                Action action = () =>
                {
                    pane.Activate();
                    tableList.ActivateNode(table.Id);
                };
                // Activation is queued at Loaded priority so the pane and tree node are activated
                // after the new pane has been laid out.
                _mainWindow.Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
            }
        }

        private void ClosedAction(WindowTransitionStack stack)
        {
            // Closing the stack before completion exits the app with code 2, but only if a
            // container was set up during the flow.
            if (!_isCompleted && _uiGlobal.HasContainer) App.RunExit(2);
        }
    }
}
