/*
 * Dialog where the user chooses which parts of a database go into a pack file and where that file
 * is saved. The constructor builds a fixed three-branch check-box tree under a database access
 * lock: tables with record and template children, value lists, and other settings. On load, a
 * shared database is refreshed while the body is locked. OK validates the path, forces the pack
 * extension and confirms any overwrite. It then awaits the injected pack function, passing this
 * window so the function can read SettingNodes, Path and AllowEditPackedDb, and closes once that
 * work completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using JetBrains.Annotations;
using Main.Cti;
using Main.Data;
using Main.Output;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.Dialogs;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.DbPacking
{
    /// <summary>
    /// 梱包設定ウインドウ
    /// </summary>
    public partial class PackSettingWindow
    {
        #region メンバ

        private readonly UiGlobal _uiGlobal;
        private readonly IDatabase _db;
        private readonly string _dbName;
        private readonly Func<IDatabase, string, PackSettingWindow, Task> _packDbFunc;
        private readonly UiLocker _uiLocker;

        #endregion

        /// <summary>
        /// Assigned once in the constructor; the same list is the tree's ItemsSource, so check
        /// states the user sets in the tree are what the pack function reads here.
        /// </summary>
        public IList<PackingItemViewNode> SettingNodes { get; }

        public string Path
        {
            get => PathTextBox.Text;
            set => PathTextBox.Text = value;
        }

        /// <summary>
        /// An unchecked or indeterminate box both count as false.
        /// </summary>
        public bool AllowEditPackedDb => AllowEditCheckBox.IsChecked.GetValueOrDefault();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="uiGlobal"></param>
        /// <param name="db"></param>
        /// <param name="dbName"></param>
        /// <param name="packDbFunc"></param>
        public PackSettingWindow(UiGlobal uiGlobal, IDatabase db, string dbName, Func<IDatabase, string, PackSettingWindow, Task> packDbFunc)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _db = db;
            _dbName = dbName;
            _packDbFunc = packDbFunc;

            // Disables the body grid while the shared database update or the packing runs.
            _uiLocker = new UiLocker(BodyGrid);

            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.docs-site.example/_packing/"));

            AllowEditHelpLink.SetHelp("オン → 他のPCでも編集可能な梱包ファイルを作成 (Brirarel PRO でのみ指定可)\n" +
                                      "オフ → 他のPCでは閲覧のみ可能な梱包ファイルを作成 (Brirarel PRO なら編集も可)");

            // The edition restriction is read once here and captured by the Checked handler below.
            bool isStandard = uiGlobal.Restriction.IsStandard;
            if (isStandard)
                AllowEditCheckBox.Foreground = MenuData.ProMenuBrush;

            // 値をセットする前にレイアウトを決めておく
            SetLayout(DataTree.GlobalNodeLayouts);

            // カスタムチェックボックスで利用
            DataTree.CheckBoxSettings.IsCheckBoxThreeState = false;
            DataTree.CheckBoxSettings.CheckBoxMode = TreeCheckBoxMode.Auto;
            DataTree.CheckBoxSettings.CheckBoxVisibility = Visibility.Visible;

            // The tree reflects the database as it was when the window was constructed; it is not
            // rebuilt after the shared refresh in WindowLoaded.
            DataTree.ItemsSource = SettingNodes = GetViewNodes(db, uiGlobal.Container<MainContainer>());

            Loaded += WindowLoaded;
            // For the standard edition, checking the box shows a message and immediately unchecks
            // it again.
            AllowEditCheckBox.Checked += (_, _) => {
                if (isStandard) {
                    uiGlobal.ShowMessage("この機能は Brirarel PRO でのみ利用出来ます。");
                    AllowEditCheckBox.IsChecked = false;
                }
            };

            PathButton.Click += PathButtonClick;
            OkButton.Click += OkButtonClick;
        }

        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the shared refresh run only once, even if Loaded fires again.
            Loaded -= WindowLoaded;
            if (_db.IsShare()) {
                using (_uiLocker.Lock()) {
                    await _db.UpdateShareDb();
                }
            }
            // The initializing pane hides after the refresh, or straight away for a non-shared
            // database.
            InitializingMsgPane.IsShown = false;
        }

        private void SetLayout(GlobalNodeLayoutCollection layouts)
        {
            // Binds each PackingItemViewNode's text to DisplayName and its check box to IsEnabled.
            layouts.Add(new NodeLayout {
                Key = "PackingItemViewNodeLayout",
                TargetTypeName = nameof(PackingItemViewNode),
                DisplayMemberPath = nameof(PackingItemViewNode.DisplayName),
                CheckBoxMemberPath = nameof(PackingItemViewNode.IsEnabled),
            });
        }

        private static IList<PackingItemViewNode> GetViewNodes([NotNull] IDatabase db,
            [NotNull] MainContainer container)
        {
            // Every branch is materialised into an array or list inside this block, so all
            // database reads finish before the lock is released.
            using (db.BeginAccessLock()) {
                return new[] {
                    NewNode("テーブル", GetTableNodes(db, container.OutputManager)),
                    NewNode("値リスト", GetValueListNodes(db)),
                    NewNode("その他", GetOtherNodes(container)),
                };
            }
        }

        private static PackingItemViewNode NewNode(string name, IList<PackingItemViewNode> childNodes = null)
        {
            // Category nodes use PackingItemType.None.
            return new PackingItemViewNode(PackingItemType.None, name, childNodes);
        }

        private static IList<PackingItemViewNode> GetTableNodes([NotNull] IDatabase db,
            [NotNull] OutputManager outputManager)
        {
            // Templates are fetched once and matched to each table by reference equality.
            var templates = outputManager.GetTemplateDataList(null, null);
            return db.GetTablesBySort()
                .Select(table => {
                    // ReSharper disable once PossibleUnintendedReferenceComparison
                    int templateCount = templates.Count(t => t.TargetTable == table);
                    return new PackingItemViewNode(PackingItemType.Table, table.Name,
                        GetTableDetailNodes(table, templateCount)) { TableId = table.Id };
                })
                .ToArray(); // 順序固定
        }

        private static IList<PackingItemViewNode> GetTableDetailNodes([NotNull] ITable table, int templateCount)
        {
            var list = new List<PackingItemViewNode>();
            // A child node is added only for a count above zero; a table with neither records nor
            // templates gets null children and shows as a leaf. For example, 1234 records and no
            // templates give one child labelled "レコード (1,234)".
            int recordCount = table.GetRecordCount();
            if (recordCount > 0) {
                var recordNode = new PackingItemViewNode(PackingItemType.Record,
                    "レコード (" + recordCount.ToCommaString() + ")") { TableId = table.Id };
                list.Add(recordNode);
            }
            if (templateCount > 0) {
                var outputNode = new PackingItemViewNode(PackingItemType.OutputTemplate,
                    "出力テンプレート (" + templateCount.ToCommaString() + ")") { TableId = table.Id };
                list.Add(outputNode);
            }
            return list.Count <= 0 ? null : list;
        }

        private static IList<PackingItemViewNode> GetValueListNodes([NotNull] IDatabase db)
        {
            PackingItemViewNode NewValueListNode(IValueList valueList)
            {
                // The label is the list name followed by its value count; for example, three
                // values give "name (3)".
                return new PackingItemViewNode(PackingItemType.ValueList, valueList.GetName() + " (" + ((object[])valueList.GetValues()).Length.ToCommaString() + ")") {
                    ValueListId = valueList.Id
                };
            }

            return db.GetValueLists()
                .Select(NewValueListNode)
                .ToArray(); // 順序固定
        }

        private static IList<PackingItemViewNode> GetOtherNodes([NotNull] MainContainer container)
        {
            var list = new List<PackingItemViewNode>();
            list.Add(new PackingItemViewNode(PackingItemType.RecordsPerPage, "1ページのレコード数設定"));
            list.Add(new PackingItemViewNode(PackingItemType.Zoom, "画面拡大率"));
            // The CTI node appears only when the function is enabled and at least one device is
            // configured.
            if (container.CtiManager.IsFunctionEnabled()) {
                DeviceSetting[] deviceSettings = container.CtiManager.CtiSettingData.Devices;
                if (deviceSettings is { Length: > 0 }) {
                    list.Add(new PackingItemViewNode(PackingItemType.CtiDeviceSetting, "CTI接続機器設定"));
                }
            }
            return list;
        }

        private void PathButtonClick(object sender, RoutedEventArgs e)
        {
            // Gives the extension without its dot, as the dialog helper takes it.
            string ext = ".ffpd".Trim('.');
            var helper = SaveFileDialogHelper.GetFilterDialog(_uiGlobal, "DB梱包ファイルのパス指定", PackingRunner.PackFileFilter, ext);
            var dialog = helper.Dialog;
            // The overwrite prompt is off here because OkButtonClick asks about overwriting
            // itself.
            dialog.OverwritePrompt = false;
            helper.SetPath(Path);
            if (!helper.ShowDialog())
                return;
            Path = dialog.FileName;
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Clears the box again in case it is still checked on the standard edition.
            if (_uiGlobal.Restriction.IsStandard && AllowEditPackedDb) {
                AllowEditCheckBox.IsChecked = false;
            }

            string path = Path;
            if (string.IsNullOrEmpty(path)) {
                _uiGlobal.ShowMessage(PathTextBlock.Text + "を入力して下さい。", Title);
                return;
            }
            // The check is case-sensitive; ChangeExtension replaces any other extension, so
            // "backup" becomes "backup.ffpd" and "a.txt" becomes "a.ffpd".
            if (!path.EndsWith(".ffpd"))
                Path = path = System.IO.Path.ChangeExtension(path, ".ffpd");

            if (File.Exists(path)) {
                if (_uiGlobal.ShowMessage("既にファイルが存在します。上書きしますか？", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
            }

            InitializingMsgPane.Message = "梱包中...";
            InitializingMsgPane.IsShown = true;
            // Close runs only after the awaited pack function completes and the UI lock is
            // released.
            using (_uiLocker.Lock()) {
                await _packDbFunc(_db, _dbName, this);
            }

            Close();
        }
    }
}
