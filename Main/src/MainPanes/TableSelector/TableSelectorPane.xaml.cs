/*
 * A main pane that lists the tables the current permissions allow, one button each plus a create
 * button, and switches the main window to the record list of the table clicked. Initialize must
 * run first, since every property goes through _uiGlobal. It registers UpdateUi for data changes,
 * which rebuilds the buttons only when the schema or table-info age is newer than the age last
 * seen. Without table-list permission another grid is shown instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.TableManagement;
using JetBrains.Annotations;

namespace Main.MainPanes.TableSelector {
    /// <summary>
    /// TableSelectorPane.xaml の相互作用ロジック
    /// </summary>
    public partial class TableSelectorPane : UserControl, IMainPane {
        /// <summary>
        /// Null until Initialize; Main, Db, DbPermissions and TableManager all dereference it.
        /// </summary>
        private UiGlobal _uiGlobal; // 起動中だけ使う。
        private MainWindow _mainWindow;

        public TableSelectorPane() {
            this.InitializeComponent();
        }

        public MainPaneType PaneType => MainPaneType.TableSelector;

        public string PageName => "テーブル選択";

        private MainContainer Main => this._uiGlobal.Container<MainContainer>();

        public void Initialize(UiGlobal uiGlobal, MainWindow mainWindow,
            ITable table = null) { // null 可
            this._uiGlobal = uiGlobal;
            this._mainWindow = mainWindow;

            this.UsagePartPane.Initialize(uiGlobal);

            // The two parts always get opposite visibility, so exactly one is shown.
            var isVisible = this.DbPermissions.IsTableListVisible();
            this.PermittedViewer.Visibility = GetVisibility(isVisible);
            this.NoPermittedGrid.Visibility = GetVisibility(!isVisible);

            uiGlobal.RegisterDataChanged(this, this.UpdateUi);
        }

        private static Visibility GetVisibility(bool visible) {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Ages are read under the access lock. For example, with lastAge 5 and schema age 7 the
        /// pane is rebuilt; if both ages are 5 or less nothing changes.
        /// </summary>
        private void UpdateUi(long lastAge) {
            using (this.Db.BeginAccessLock()) {
                if (lastAge < Db.GetAllSchemaAge() || 
                    lastAge < this.Db.GetTableInfoAge()) {
                    this.UpdatePane();
                }
            }
        }

        private IDatabase Db => this._uiGlobal.Db;
        private DbPermissionsHolder DbPermissions => this.Main.DbPermissions;
        private TableManager TableManager => this.Main.TableManager;

        /// <summary>
        /// Every rebuild clears all buttons and recreates them from the sorted table list, then
        /// appends the create button last.
        /// </summary>
        private void UpdatePane() {
            var children = this.MainPanel.Children;
            children.Clear();

            // Nota Bene: 同じボタンを表示することはある
            foreach(var table in this.Db.GetTablesBySort(this.DbPermissions)) {
                // Per-iteration copy captured by the click handler, so each button switches to its
                // own table.
                var table0 = table;
                var b = new ButtonTool {
                    Content = table.Name,
                };
                b.Click += (a, e) => {

                    this.SwitchTo(table0);
                };
                children.Add(b);
            }

            var nb = new ButtonTool {
                Content = @"(新規作成)",
            };
            // TableAdded is called back with the new table once NewTable has created it.
            nb.Click += (a, e) => {
                this.TableManager.NewTable(this._mainWindow,
                    this.TableAdded);
            };
            children.Add(nb);
        }

        private void TableAdded(long newAge, [UsedImplicitly] ITable table) {
            // 既存ウインドウを再利用できるのを WindowPicker で調べるのは、
            // タイミング的に微妙に早い。なので素直に単に開く。
            this.SwitchTo(table);
        }

        private void SwitchTo(ITable table) {
            this._mainWindow.SwitchToRecordListPane(table, this);
        }

        public MainPaneContent GetPaneContent() {
            return new MainPaneContent {
                PaneType = MainPaneType.TableSelector,
            };
        }

        public void ShareNameChanged() {
        }

        public bool SetMainPaneStatusMessage() {
			return false; // 設定されなかった
        }

        #region IDisposable Support

        /// <summary>
        /// Nothing is released here.
        /// </summary>
        public void Dispose() {
        }

        #endregion
    }
}
