/*
 * Shows a status tray item for database cloud sharing and opens the sharing dialogs.
 * GetStatusTrayItem builds the tray item on first use, wires its Open and Menu events, and then
 * calls UpdateTray to set its state. UpdateTray hides the item unless a container is open and the
 * database is shared. Otherwise it shows connected or not-connected text and an icon style,
 * depending on whether the database has a share session. The static helpers open DbShareWindow and
 * ShareSpaceWindow as modal dialogs centered on their owner, and ShareDb mode first requires an
 * open container.
 */
using System.Windows;
using DataStructure;
using UiSupporting;
using UiSupporting.Managers;
using UiSupporting.UserControls;

namespace Main.DbShare
{
    public class ShareManager : IUiManager
    {
        /// <summary>
        /// Source of the current database and container state, which every check here reads.
        /// </summary>
        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// Stays null until GetStatusTrayItem first runs, so UpdateTray does nothing before then.
        /// </summary>
        private StatusTrayItem _statusTrayItem;

        /// <summary>
        /// Read again from _uiGlobal on each access, so it always reflects whichever database is
        /// open at the time.
        /// </summary>
        private IDatabase Db => _uiGlobal.Db;

        public ShareManager(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        public StatusTrayItem GetStatusTrayItem()
        {
            // Created only once, so later calls return the same item with the same handlers
            // attached.
            if (_statusTrayItem == null) {
                var trayItem = new StatusTrayItem {
                    Title = "共有",
                };
                trayItem.Open += (a, b) => OpenShareSpaceWindow();
                trayItem.Menu += (a, b) => OpenTrayMenu();
                _statusTrayItem = trayItem;
                // Called after the field is assigned, because UpdateTray reads _statusTrayItem and
                // returns early while it is null.
                UpdateTray();
            }
            return _statusTrayItem;
        }

        /// <summary>
        /// ＤＢ共有の登録を開始する
        /// </summary>
        /// <param name="uiGlobal"></param>
        /// <param name="owner"></param>
        /// <param name="mode"></param>
        /// <param name="addComment">メニュー [ファイル]-[DBの共有]-[DBを共有する] から実行するための補足文を加える。</param>
        public static void OpenDbShareWindow(UiGlobal uiGlobal, Window owner, DbShareWindow.Mode mode, bool addComment)
        {
            // Only ShareDb needs an open container. Other modes go straight to the dialog.
            if (mode == DbShareWindow.Mode.ShareDb && !uiGlobal.HasContainer) {
                var msg = "共有したいデータベースを開いてから実行して下さい。デモデータも共有出来ます。";
                if (addComment)
                    msg += "\n※このメニューは [ファイル]-[DBの共有]-[DBを共有する] からも実行できます。";
                uiGlobal.ShowMessage(msg, "DBを共有する", MessageBoxButton.OK);
                return;
            }
            var w = new DbShareWindow(uiGlobal, mode) {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            w.ShowDialog();
        }

        /// <summary>
        /// クラウド共有管理を開く。
        /// </summary>
        public void OpenShareSpaceWindow()
        {
            // The as-cast yields a null owner if MainWindow is not a Window.
            var ownerWindow = _uiGlobal.MainWindow as Window;
            OpenShareSpaceWindow(_uiGlobal, ownerWindow);
        }

        public static void OpenShareSpaceWindow(UiGlobal uiGlobal, Window ownerWindow)
        {
            var w = new ShareSpaceWindow(uiGlobal, null) {
                Owner = ownerWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            w.ShowDialog();
        }
        
        private void OpenTrayMenu()
        {
            // A new menu is built on every tray menu request and opened immediately.
            var m = new System.Windows.Controls.ContextMenu();
            UiSupporting.Menu.MenuMaker.AddItems(m, UiSupporting.Menu.MenuMaker.Leaf("共有管理を開く", OpenShareSpaceWindow));
            m.IsOpen = true;
        }
        
        public void UpdateTray()
        {
            var item = _statusTrayItem;
            if (item == null)
                return;

            if (IsFunctionEnabled())
                item.Visibility = Visibility.Visible;
            else {
                // The early return leaves Detail and the icon at their last values while the item
                // is hidden.
                item.Visibility = Visibility.Collapsed;
                return;
            }

            var bConnected = HasShareSession();
            item.Detail = bConnected ? "クラウド接続中" : "クラウド未接続";
            var styleName = bConnected ? "CloudBlueIconStyle" : "CloudGrayIconStyle";
            var style = _uiGlobal.FindStyle(styleName);
            item.SetIconStyle(style);
        }

        private bool HasShareSession()
        {
            // HasContainer is checked first, so Db is never queried when no container is open.
            return _uiGlobal.HasContainer && Db.HasShareSession();
        }
        
        private bool IsFunctionEnabled()
        {
            return _uiGlobal.HasContainer && Db.IsShare();
        }

        public void CloseAll()
        {
        }
    }
}
