/*
 * Shows one entry of the recent-database list as a name button plus a small menu button. Clicking
 * the name passes the current path to the supplied open function, and a false result raises
 * Removed. The menu items rename, drop, delete, make shortcuts or open the share space window,
 * each acting on the stored path through RecentFileManager. A path starting with "share:" counts
 * as shared, which picks the menu set and shows the icon. The menu button is visible only while
 * the mouse is over the control or while its context menu holds mouse capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using UiSupporting;
using Main.Data;
using Main.DbShare;
using Main.Resident;
using Infragistics.Windows.Ribbon;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;

namespace Main.MainPanes.Start {
    /// <summary>
    /// DbFileButton.xaml の相互作用ロジック
    /// </summary>
    public partial class DbFileButton : UserControl {
        private readonly UiGlobal _uiGlobal;
        private readonly RecentFileManager _recentFileManager;

        /// <summary>
        /// Kept so SafeModeOpen can open the database after preparing it; the click handler reads a
        /// false result as a failed open.
        /// </summary>
        private readonly Func<string, bool> _dbOpenFunc;

        /// <summary>
        /// Replaced by SetPath after a standalone rename, so every handler reads this field at call
        /// time instead of the constructor argument.
        /// </summary>
        private string _path;

        public string DbPath => this._path;

        /// <summary>
        /// True from the moment the context menu gains mouse capture until it loses it; while true,
        /// the leave handlers keep the highlight and the menu button.
        /// </summary>
        private bool _menuCaptured;

        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check; it fires when the
        /// entry should leave the list (failed open, remove, delete).
        /// </summary>
        public event EventHandler Removed = (a, b) => { };

        public DbFileButton(UiGlobal uiGlobal, RecentFileManager recentFileManager, 
            RecentFileManager.Data data, bool isEnabled, 
            Func<string, bool> openFunc) {
            this.InitializeComponent();

            this._uiGlobal = uiGlobal;
            this._recentFileManager = recentFileManager;
            this.IsEnabled = isEnabled;
            this._dbOpenFunc = openFunc;

            var path = data.Path;
            var isShare = IsShare(path);
            this.SetPath(path, isShare);

            // Reads this._path when clicked, so a rename done later is followed; a false result
            // from opening makes the owner drop this entry.
            this.DbNameButton.Click += (a, b) => {
                var ok = openFunc(this._path);
                if (!ok) {
                    this.Removed(this, EventArgs.Empty);
                }
            };
            // The menu set is chosen once here, from the path given at construction.
            if (isShare) {
                this.MenuButton.SetMenuCreator(this.CreateMenuShare);
            } else {
                this.MenuButton.SetMenuCreator(this.CreateMenuStandalone);
            }

            this.Loaded += this.PaneLoaded;
            this.MouseEnter += this.PaneMouseEnter;
            this.MouseLeave += this.PaneMouseLeave;

            this.MenuButton.MouseEnter += this.MenuButtonMouseEnter;
            this.MenuButton.MouseLeave += this.MenuButtonMouseLeave;
        }

        private static bool IsShare(string path) {
            // A null path gives false through the null-conditional; for example "share:x" gives
            // true and "C:\db\a" gives false.
            return path?.StartsWith("share:") ?? false;
        }

        private void PaneLoaded(object sender, RoutedEventArgs e) {
            // Unsubscribes itself, so the menu button is hidden only on the first load and not on
            // every reload.
            this.Loaded -= this.PaneLoaded;

            this.MenuButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Refreshes the name and tooltip for the new path; Collapsed makes the icon take no space
        /// for standalone entries.
        /// </summary>
        private void SetPath(string path, bool isShare) {
            this._path = path;
            this.UpdateContents();
            this.IconRectangle.Visibility = isShare ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateContents() {
            // The display name becomes the button text and the location becomes its tooltip.
            var fileNames = this._recentFileManager.GetFileNames(this._path);
            this.DbNameButton.Content = fileNames.DbName;
            this.DbNameButton.ToolTip = fileNames.Location;
        }

        private void MenuButtonMouseEnter(object sender, MouseEventArgs e) {
            this.Background = Brushes.Gainsboro;
        }

        /// <summary>
        /// While the menu is open the highlight stays; ClearValue drops the local brush so the
        /// styled background returns.
        /// </summary>
        private void MenuButtonMouseLeave(object sender, MouseEventArgs e) {
            if (this._menuCaptured) {
                return;
            }
            this.ClearValue(BackgroundProperty);
        }

        private void PaneMouseEnter(object sender, MouseEventArgs e) {
            this.MenuButton.Visibility = Visibility.Visible;
        }

        private void PaneMouseLeave(object sender, MouseEventArgs e) {
            if (this._menuCaptured) {
                return;
            }
            // Hidden keeps the button's layout space, so the row does not shift when it appears
            // and disappears.
            this.MenuButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hooked on the context menu by both menu creators; capture is the signal that the menu is
        /// open.
        /// </summary>
        private void MenuGotMouseCapture(object sender, MouseEventArgs e) {
            this._menuCaptured = true;
            this.Background = Brushes.Gainsboro;
            this.MenuButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Resets the flag, highlight and menu button together once the menu closes.
        /// </summary>
        private void MenuLostMouseCapture(object sender, MouseEventArgs e) {
            this._menuCaptured = false;
            this.ClearValue(BackgroundProperty);
            this.MenuButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Called with the menu to fill; it subscribes the capture handlers that keep the hover
        /// state during menu use.
        /// </summary>
        private void CreateMenuStandalone(ContextMenu menu) {
            menu.GotMouseCapture += this.MenuGotMouseCapture;
            menu.LostMouseCapture += this.MenuLostMouseCapture;

            MenuMaker.AddItems(menu,
                MenuMaker.Leaf("名前の変更...", this.StandalonRename),
                MenuMaker.Leaf("リストから除外", this.Remove),
                MenuMaker.Leaf("起動ショートカットを作成...", this.MakeShortcut),
                MenuMaker.Leaf("DBの削除...", this.StandalonDelete),
                MenuMaker.Leaf("DBのフォルダーを開く", this.OpenDbFolder)
            );
        }

        private void CreateMenuShare(ContextMenu menu) {
            menu.GotMouseCapture += this.MenuGotMouseCapture;
            menu.LostMouseCapture += this.MenuLostMouseCapture;

            MenuMaker.AddItems(menu,
                MenuMaker.Leaf("共有管理を開く...", this.OpenShareSpace),
                MenuMaker.Leaf("リストから削除...", this.RemoveAndClean),
                MenuMaker.Leaf("起動ショートカットを作成...", this.MakeShortcut),
                MenuMaker.Leaf("セーフモードで起動...", this.SafeModeOpen)
            );
        }

        /// <summary>
        /// Modal dialog centred on the window containing this control, given the path and display
        /// name.
        /// </summary>
        private void MakeShortcut() {
            var fileNames = this._recentFileManager.GetFileNames(this._path);
            var window = new ShortcutMakingWindow(this._uiGlobal, 
                this._path, fileNames.DbName) {
                WindowStartupLocation = WindowStartupLocation.CenterOwner, 
                Owner = this.FindWindow(),
            };
            window.ShowDialog();
        }

        private void OpenDbFolder() {
            // A non-null return is an error text to show; null means the folder was opened.
            var err = RecentFileManager.OpenDbFolder(this._path);
            if (err!=null) {
                this._uiGlobal.ShowMessage(err);
            }
        }

        private void ShareRename() {
            var info = ShareDbInfo.ParseStartUpFilePath(this._path);

            var command = new ShareSpaceWindow.Command {
                RenameDb = info.DbId,
            };
            this.OpenShareSpaceWindow(command);
        }

        private void ShareDelete() {
            var info = ShareDbInfo.ParseStartUpFilePath(this._path);

            var command = new ShareSpaceWindow.Command {
                DeleteDb = info.DbId,
            };
            this.OpenShareSpaceWindow(command);
        }

        /// <summary>
        /// The path is parsed to get the database id; the one field set on the command tells
        /// ShareSpaceWindow what to do with that database.
        /// </summary>
        private void OpenShareSpace() {
            var info = ShareDbInfo.ParseStartUpFilePath(this._path);

            var command = new ShareSpaceWindow.Command {
                ActivateDb = info.DbId,
            };
            this.OpenShareSpaceWindow(command);
        }

        private void OpenShareSpaceWindow(ShareSpaceWindow.Command command) {
            var window = new ShareSpaceWindow(this._uiGlobal,
                command) {
                    Owner = this.FindWindow(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
            window.ShowDialog();
        }

        /// <summary>
        /// Only the displayed name and tooltip are refreshed; the path is unchanged.
        /// </summary>
        public void ShareNameChanged() {
            this.UpdateContents();
        }

        /// <summary>
        /// A null result leaves the entry as it was; otherwise the new path is stored and the
        /// shared flag is recomputed for the icon.
        /// </summary>
        private void StandalonRename() {
            var window = this.FindWindow();
            var path = this._recentFileManager.StandalonRename(
                this._path, window);
            if (path == null) {
                return;
            }
            this.SetPath(path, IsShare(path));
        }

        /// <summary>
        /// Drops the entry from the recent list only; no files are touched.
        /// </summary>
        private void Remove() {
            this._recentFileManager.Remove(this._path);
            this.Removed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks first, mentioning the resident release only when the path is resident. On OK it
        /// deletes the local data with the second argument true. Only if that succeeds is the entry
        /// removed from the list, the resident state cleared and Removed raised; otherwise the
        /// entry stays.
        /// </summary>
        private void RemoveAndClean() {
            var isResident = ResidentController.IsResident(this._path);
            var fileNames = this._recentFileManager.GetFileNames(this._path);
            var mes = "「" + fileNames.DbName + "」をリストから削除します。\n" +
                "このパソコンに保存された一時データも削除されます。\n" +
                (isResident ? "常駐は解除されます。" : "") +
                "よろしいですか？";
            var res = this._uiGlobal.ShowMessage(
                mes, "リストから削除", MessageBoxButton.OKCancel);
            if (res != MessageBoxResult.OK) {
                return;
            }
            var ok = this._recentFileManager.Delete(this._path, true, false);
            if (ok) {
                this._recentFileManager.Remove(this._path);
                ResidentController.ClearResident(this._path);
                this.Removed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same confirm-delete-then-remove order as RemoveAndClean, but Delete gets false as its
        /// second argument for a standalone database.
        /// </summary>
        private void StandalonDelete() {
            var fileName = RecentFileManager.GetStandAloneDbName(this._path);
            var mes = "「" + fileName + "」を削除します。\n" +
                "よろしいですか？";
            var res = this._uiGlobal.ShowMessage(
                mes, "DBの削除", MessageBoxButton.OKCancel);
            if (res != MessageBoxResult.OK) {
                return;
            }
            var ok = this._recentFileManager.Delete(this._path, false, false);
            if (ok) {
                this._recentFileManager.Remove(this._path);
                ResidentController.ClearResident(this._path);
                this.Removed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same Delete call as RemoveAndClean, but the entry stays in the list and no event is
        /// raised.
        /// </summary>
        private void ShareDbCleanFiles() {
            var fileNames = this._recentFileManager.GetFileNames(this._path);
            var mes = "「" + fileNames.DbName + "」の一時保存データを削除します。\n" +
                "このパソコンで保存するウィンドウ位置などの情報が削除されます。\n" +
                "共有DBは消えません。よろしいですか？";
            var res = this._uiGlobal.ShowMessage(
                mes, "クリーン", MessageBoxButton.OKCancel);
            if (res != MessageBoxResult.OK) {
                return;
            }
            this._recentFileManager.Delete(this._path, true, false);
        }

        private void SafeModeOpen() {
            // Safe mode applies to shared databases only; any other path returns at once.
            if (!IsShare(this._path)) {
                return;
            }
            var ok =
                PrepareSafeMode(this._uiGlobal, this._recentFileManager,
                    this._path);
            if (!ok) {
                return;
            }
            this._dbOpenFunc(this._path);
        }

        /// <summary>
        /// Static so it can run without a button. It returns false if the user cancels or if Delete
        /// (third argument true) fails, and the failure case also tells the user to close other
        /// running instances or restart.
        /// </summary>
        internal static bool PrepareSafeMode(UiGlobal uiGlobal, 
            RecentFileManager recentFileManager, string dbPath) {
            var fileNames = recentFileManager.GetFileNames(dbPath);
            var mes = $"「{fileNames.DbName}」をセーフモードで起動します。\n" +
                "このパソコンに保存された一時データは削除されます。\n" +
                "よろしいですか？";
            var res = uiGlobal.ShowMessage(
                mes, "セーフモード起動", MessageBoxButton.OKCancel);
            if (res != MessageBoxResult.OK) {
                return false;
            }
            var ok = recentFileManager.Delete(dbPath, true, true);
            if (!ok) {
                uiGlobal.ShowMessage(
                    "セーフモードでの起動に失敗しました。\n" +
                    "他の Brirarel をすべて終了するか、Windows を再起動してお試し下さい。",
                    "セーフモード起動", MessageBoxButton.OK);
                return false;
            }
            return true;
        }
    }
}
