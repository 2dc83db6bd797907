/*
 * Runs the database history window: it loads the change history of one database through the model
 * manager, shows it as expandable rows in a grid, and lets the user filter it, look at one entry's
 * details, and download, restore or apply that entry. The constructor builds the controls, then
 * posts InitRecords to the dispatcher, which calls LoadRecords to fill _viewCollection. Every
 * filter change goes through RunFilter, which marks rows hidden and recounts them. While a
 * database is open, UpdateUi merges newer history into that same collection. Each history request
 * carries a Context whose cancel callback reads _isClosed or _detailItemContext, so a closed
 * window or a superseded request can stop work in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommonData;
using DataStructure;
using DataStructure.History;
using DataStructure.Permissions;
using DataStructure.Util;
using Infragistics.Collections;
using Infragistics.Controls.Editors;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using JetBrains.Annotations;
using Main.ConditionalFormatting;
using Main.DbShare;
using Main.Parts.Filter;
using Main.Parts.ItemSelection;
using Themes;
using UiSupporting;
using UiSupporting.BreadcrumbNavigation;
using UiSupporting.ComboEditor;
using UiSupporting.DataGrid;
using UiSupporting.Dialogs;
using UiSupporting.GridSplitter;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbHistory
{
    public partial class DbHistoryWindow : IItemSelectionEventListener
    {
        /// <summary>
        /// Shared UI services: messages, restrictions, web links, data-change registration and
        /// window lookup.
        /// </summary>
        readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Used for the title, the download file name and the restore messages; may be null or
        /// empty, in which case no name is shown.
        /// </summary>
        readonly string _dbName;
        readonly SpaceId _spaceId;
        /// <summary>
        /// Read once in the constructor; decides whether the user column and the user filter panel
        /// appear.
        /// </summary>
        readonly bool _useUserControl;

        readonly DbHistoryModelManager _modelManager;
        /// <summary>
        /// Shows the selection popup for every filter combo; each popup gets its rows from one of
        /// the Get...ViewRecords methods.
        /// </summary>
        readonly HistoryItemSelectionManager _itemSelectionManager;
        /// <summary>
        /// Runs the download and restore commands; its ErrorOccurred event is routed to
        /// ErrorOccurred.
        /// </summary>
        readonly ShareDbManagement _management;

        [NotNull]
        MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);

        /// <summary>
        /// Each filter combo holds a ValueSet of selected values; RunFilter copies these sets into
        /// the filter, and a null set means nothing is chosen for that item.
        /// </summary>
        readonly UiSupporting.ComboEditor.ComboContainer<SpaceUserId> _userCombo;
        readonly UiSupporting.ComboEditor.ComboContainer<TerminalId> _pcCombo;
        readonly UiSupporting.ComboEditor.ComboContainer<EditType> _editTypeCombo;
        /// <summary>
        /// Table values are ints that IdCreator.GetTableId maps to table ids; the record combo only
        /// lists real records when this holds exactly one value.
        /// </summary>
        readonly UiSupporting.ComboEditor.ComboContainer<int> _tableCombo;
        /// <summary>
        /// Holds record id values plus the special RecordViewValue.Deleted and Normal entries.
        /// </summary>
        readonly UiSupporting.ComboEditor.ComboContainer<int> _recordCombo;
        readonly UiSupporting.ComboEditor.ComboContainer<int> _valueListCombo;
        readonly UiSupporting.ComboEditor.ComboContainer<string> _settingCombo;

        readonly HistoryGridControlBox _controlBox;

        /// <summary>
        /// Locks MainGrid while a restore command or an apply runs, and releases it when the using
        /// block ends.
        /// </summary>
        readonly UiLocker _mainGridLocker;

        /// <summary>
        /// Set through the context's SetMaxAction and null until then; its AvailableMax and PaidMax
        /// drive the status help and the count shown in the control box.
        /// </summary>
        DbHistoryMaxInfo _maxInfo;

        /// <summary>
        /// Null until LoadRecords succeeds; RunFilter does nothing while it is null. UpdateUi
        /// changes it in place.
        /// </summary>
        ObservableCollectionExtended<DbHistoryViewModel.ParentRecord> _viewCollection;

        /// <summary>
        /// The filter set from the last RunFilter with filtering on; MaintainComboConsistency
        /// compares it with the current table choice.
        /// </summary>
        DbHistoryModel.FilerSet _prevFilterSet;

        /// <summary>
        /// Identity token for the newest detail request: a request whose context is no longer
        /// stored here sees itself as cancelled. Closing the window sets it to null.
        /// </summary>
        DbHistoryModelManager.Context _detailItemContext;

        /// <summary>
        /// The three age columns are hidden and are shown together with Ctrl+Shift+Alt+D in
        /// WindowKeyDown.
        /// </summary>
        Field _dbAgeField;
        Field _settingAgeField;
        Field _childDbAgeField;

        /// <summary>
        /// Set by the Closed handler; the cancel callbacks of history and apply requests return it.
        /// </summary>
        bool _isClosed;


        DataStructure.History.DbHistoryContentProcessor ContentProcessor => _modelManager.ContentProcessor;

        public DbId DbId => _modelManager.DbId;
        public IDatabase OpenedDb => _modelManager.OpenedDb;
        public IdCreator IdCreator => _modelManager.IdCreator;

        public DbPermissionsHolder DbPermissions => _modelManager.DbPermissions;

        /// <summary>
        /// Looked up again on each access, so permission checks use the login state at the moment
        /// of the click.
        /// </summary>
        public SpacePermissionsHolder SpacePermissions => Data.AppData.UserLoginManager.GetLoginUserSpacePermissionsHolder(_spaceId);


        // ================== setup & init ==================

        internal DbHistoryWindow(UiGlobal uiGlobal, DbHistoryModelManager modelManager, string dbName, SpaceId spaceId)
        {
            // Must run first: every named control used below is created here.
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _dbName = dbName;
            _spaceId = spaceId;
            // Read before SetupLayout, which adds a user-name column only when this is true.
            _useUserControl = Data.AppData.UserLoginManager.UseUserControl(spaceId);


            // Assigned before anything reads DbId, OpenedDb, IdCreator or ContentProcessor, which
            // all go through the model manager.
            _modelManager = modelManager;

            _itemSelectionManager = new HistoryItemSelectionManager();

            // Locks the main grid area during restore and apply, so the user cannot start another
            // action meanwhile.
            _mainGridLocker = new UiLocker(MainGrid);


            _management = new ShareDbManagement(uiGlobal);
            // The management object reports errors through this event; the handler posts them to
            // the UI thread.
            _management.ErrorOccurred += ErrorOccurred;


            if (!string.IsNullOrEmpty(dbName))
            {
                Title = dbName + " - " + Title;
            }

            // Both date inputs rerun the filter whenever their value changes.
            SetupDateTimeInput(StartDateTimeInput);
            SetupDateTimeInput(EndDateTimeInput);
            // Each combo gets its popup item type and the method that fills the popup rows; the
            // returned containers keep the selections RunFilter reads.
            _userCombo = SetupSelectionCombo<SpaceUserId>(UserComboEditor, HistoryItemSelectionManager.ItemType.User, GetUserViewRecords);
            _pcCombo = SetupSelectionCombo<TerminalId>(PcComboEditor, HistoryItemSelectionManager.ItemType.Terminal, GetTerminalViewRecords);
            _editTypeCombo = SetupSelectionCombo<EditType>(EditTypeComboEditor, HistoryItemSelectionManager.ItemType.EditType, GetEditTypeViewRecords);
            _tableCombo = SetupSelectionCombo<int>(TableComboEditor, HistoryItemSelectionManager.ItemType.Table, GetTableViewRecords);
            _recordCombo = SetupSelectionCombo<int>(RecordComboEditor, HistoryItemSelectionManager.ItemType.Record, GetRecordViewRecords);
            _valueListCombo = SetupSelectionCombo<int>(ValueListComboEditor, HistoryItemSelectionManager.ItemType.ValueList, GetValueListViewRecords);
            _settingCombo = SetupSelectionCombo<string>(SettingComboEditor, HistoryItemSelectionManager.ItemType.Setting, GetSettingViewRecords);


            // Single-row selection, because download, restore and detail each work on one active
            // row.
            ControlUtility.SetupDataGrid(ListDataGrid, DataGridSettingMode.Select);

            var listFieldLayoutSettings = ListDataGrid.FieldLayoutSettings;
            listFieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
            // Shows the expand arrow only after a row has been expanded and its Children list
            // checked, so rows without children lose the arrow.
            listFieldLayoutSettings.ExpansionIndicatorDisplayMode = ExpansionIndicatorDisplayMode.CheckOnExpand;
            ListDataGrid.AutoFit = true;
            // Adds the parent layout before the child layout; RunFilter and UpdateRecordFilter
            // rely on the parent being FieldLayouts[0].
            SetupLayout(ListDataGrid.FieldLayouts);

            _controlBox = new HistoryGridControlBox(ListDataGrid);


            // The detail grid is read-only; it lists the Children of the current DetailItem with a
            // label, a value and a drill-down button.
            ControlUtility.SetupDataGrid(DetailDataGrid, DataGridSettingMode.View);
            DataGridUtility.SetNonDecorationCellAreaStyle(DetailDataGrid);
            DetailDataGrid.AutoFit = true;
            DetailDataGrid.FieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.None;
            DetailDataGrid.FieldLayoutSettings.LabelLocation = LabelLocation.SeparateHeader;
            SetupDetailLayout(DetailDataGrid.FieldLayouts);


            // Filtering starts switched off, so RunFilter shows every row until the button is
            // checked or SetFilterParam checks it.
            FilterButton.IsChecked = false;
            // The detail pane is only shown by UpdateDetail once a detail has loaded for a
            // permitted row.
            DetailGrid.Visibility = Visibility.Collapsed;
            DetailUpdatingBlock.Visibility = Visibility.Collapsed;


            // For non-PRO users the download button gets the PRO menu colour; the click handler
            // then shows the restriction message instead of downloading.
            if (!uiGlobal.Restriction.IsPro)
            {
                DownloadButton.Foreground = Data.MenuData.ProMenuBrush;
            }
            // Help texts for download, restore and tracing one record's changes through the
            // history.
            DownloadHelpLink.SetHelp(@"更新日時の時点のデータベースをパソコンにダウンロードします。
ダウンロードしたデータベースは非共有のDBとして操作出来ます。
(Brirarel PRO のみの機能)");
            RestoreHelpLink.SetHelp(@"更新日時の時点にデータベースを戻します。
誤って変更した場合などにお使い下さい。");
            RecordChangeHelpLink.SetHelp(@"データを更新する毎に自動的にバックアップされ、バックアップの差分が
更新履歴となります。調べたいレコードで更新履歴を絞り込むとレコードの
変更内容が追跡できます。

【操作手順】
 1. 調べたいレコードをカードで開く
 2. カードの更新履歴アイコンをクリック
 3. 対象レコードで絞り込まれた状態で更新履歴が表示される
 4. リストから履歴行を選択すると右側に内容が表示される

※履歴が1行しかない場合：
「操作」が「先頭」の履歴が保存されている一番古いバックアップです。
それより前に更新された内容は保存されていません。更新履歴は
バックアップの差分なので、バックアップ数を増やして下さい。");
            
            // With user control on, the user filter is shown and its help link is hidden; with it
            // off, the user panel is hidden and the help explains how to turn user tracking on.
            if (_useUserControl)
            {
                UserHelpLink.Visibility = Visibility.Hidden;
            }
            else
            {
                UserPanel.Visibility = Visibility.Hidden;
                UserHelpLink.SetHelp("誰が更新したかを追跡するには、データベースの共有管理で「ユーザー管理」を有効にして下さい。");
            }


            // Toggling the filter button reruns the filter; with the button unchecked RunFilter
            // uses an empty filter set.
            FilterButton.Click += (a, b) => RunFilter();


            DownloadButton.Click += DownloadButtonClick;
            RestoreButton.Click += RestoreButtonClick;
            DetailButton.Checked += DetailButtonChecked;
            HelpHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.help-site.example/_db_history/");
            FilterPanel.IsVisibleChanged += FilterPanelIsVisibleChanged;
            ShareSpaceHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.help-site.example/_share_step/");
            FunctionOnButton.Click += FunctionOnButtonClick;

            ListDataGrid.Loaded += ListDataGridLoaded;
            ListDataGrid.RecordActivated += ListDataGridRecordActivated;
            ApplyButton.Click += ApplyButtonClick;
            CloseButton.Click += (a, b) => Close();
            KeyDown += WindowKeyDown;

            // Clearing _detailItemContext and setting _isClosed makes the cancel callbacks of any
            // running requests report cancellation.
            Closed += (a, b) =>
            {
                _detailItemContext = null;
                _isClosed = true;
            };


            // An empty DbId cannot have history, so the window only shows the not-supported pane
            // and never loads records.
            if (DbId.IsEmpty)
            {
                SetMode(Mode.NotSupport);
            }
            else
            {
                SetMode(Mode.Init);
                // Posted at Input priority so the window is shown with its initializing pane
                // before the history request starts.
                Dispatcher.BeginInvoke(new Action(InitRecords), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Resets every pane first and then turns on only what the mode needs, so a mode change
        /// never leaves an earlier pane visible. The body stays disabled in every mode except
        /// Normal.
        /// </summary>
        void SetMode(Mode mode)
        {
            BodyGrid.IsEnabled = false;
            BodyGrid.Visibility = Visibility.Visible;

            InitializingMsgPane.IsShown = false;
            NotSupportedGrid.Visibility = Visibility.Hidden;
            FunctionOffGrid.Visibility = Visibility.Hidden;

            switch (mode)
            {
                case Mode.Init:
                    InitializingMsgPane.IsShown = true;
                    break;

                case Mode.Normal:
                    BodyGrid.IsEnabled = true;
                    break;

                case Mode.NotSupport:
                    BodyGrid.Visibility = Visibility.Hidden;
                    NotSupportedGrid.Visibility = Visibility.Visible;
                    break;

                case Mode.FunctionOff:
                    BodyGrid.Visibility = Visibility.Hidden;
                    FunctionOffGrid.Visibility = Visibility.Visible;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Init shows a loading pane over the disabled body, Normal enables the body, and
        /// NotSupport and FunctionOff replace the body with their own pane.
        /// </summary>
        enum Mode
        {
            Init,
            Normal,
            NotSupport,
            FunctionOff
        }

        /// <summary>
        /// Runs once: the handler unsubscribes itself the first time the filter panel becomes
        /// visible, so resizers are added only once and only after the panel has been realised.
        /// </summary>
        void FilterPanelIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ReSharper disable once InvertIf
            if (FilterPanel.IsVisible)
            {
                FilterPanel.IsVisibleChanged -= FilterPanelIsVisibleChanged;
                AddResizer(FilterPanel);
            }
        }

        /// <summary>
        /// Walks the panel tree depth first and inserts a Resizer right after each combo editor and
        /// date input.
        /// </summary>
        static void AddResizer(Panel panel)
        {
            var children = panel.Children;
            for (var i = 0; i < children.Count; i++)
            {
                if (!(children[i] is FrameworkElement child)) continue;

                if (child is Panel childPanel)
                {
                    AddResizer(childPanel);
                    continue;
                }

                if (!(child is XamComboEditor || child is XamDateTimeInput)) continue;

                // The Resizer targets the control just before it.
                var resizer = new Resizer { Target = child };
                children.Insert(i + 1, resizer);
                // Skips the inserted Resizer; without this the loop would visit it next. Example:
                // with children [combo, label], a resizer goes in at index 1, i moves past it, and
                // the label at index 2 is checked next.
                i++;
            }
        }

        /// <summary>
        /// Hides the button at once, so history cannot be enabled twice while the call is pending.
        /// </summary>
        async void FunctionOnButtonClick(object sender, RoutedEventArgs e)
        {
            FunctionOnButton.Visibility = Visibility.Hidden;

            var db = OpenedDb;
            if (db != null)
            {
                // The confirmation is shown only when the database reports success; the window
                // closes in every case.
                if (await db.SetHistoryEnableAsync())
                {
                    _uiGlobal.ShowMessage("自動バックアップを開始しました。");
                }
            }
            else
            {
                _uiGlobal.ShowMessage("対象のデータベースを開いた状態で実行して下さい。");
            }

            Close();
        }


        /// <summary>
        /// Fills each combo from a filter parameter; a null item clears its combo. Turns filtering
        /// on, and runs the filter right away only when the window has loaded. Before that,
        /// _viewCollection is null, and LoadRecords runs the filter after loading.
        /// </summary>
        public void SetFilterParam(DbHistoryManager.FilterParam param)
        {
            SetComboValue(_userCombo, param.User);
            SetComboValue(_pcCombo, param.Terminal);
            SetComboValue(_editTypeCombo, param.EditType);
            SetComboValue(_tableCombo, param.Table);
            SetComboValue(_recordCombo, param.Record);
            SetComboValue(_valueListCombo, param.ValueList);
            SetComboValue(_settingCombo, param.Setting);

            FilterButton.IsChecked = true;

            if (IsLoaded)
            {
                RunFilter();
            }
        }

        /// <summary>
        /// A null filter item clears the combo; otherwise its values and display text are copied
        /// in.
        /// </summary>
        static void SetComboValue<T>(UiSupporting.ComboEditor.ComboContainer<T> combo, DbHistoryManager.FilterItem<T> filterItem)
        {
            if (filterItem == null)
            {
                combo.ClearValue();
                return;
            }

            combo.SetValueSet(filterItem.FilterValue, filterItem.DisplayText);
        }


        /// <summary>
        /// Sets the width and mask used for date-time values, shows the dropdown button only on
        /// mouse-over, and ties value changes to RunFilter.
        /// </summary>
        void SetupDateTimeInput(XamDateTimeInput dateTimeInput)
        {
            dateTimeInput.Setup(Application.Current);

            // MaskInput を使用
            const DataStructure.DataFormat format = DataStructure.DataFormat.DateTime;
            dateTimeInput.Width = ConditionPane.GetDateTimeInputWidth(format);
            dateTimeInput.Mask = DataFormatDefines.GetMask(format);
            dateTimeInput.DropDownButtonDisplayMode = DropDownButtonDisplayMode.MouseOver;

            dateTimeInput.SetDateTimeChangedHandler((input, time) => { RunFilter(); });
        }

        /// <summary>
        /// Turns a combo editor into a popup selector: its own dropdown is cancelled, and on each
        /// open a new ItemSelectionViewTable is filled from the current selection and shown by the
        /// selection manager. The window passes itself as the listener, and its
        /// ItemSelectionUpdated reruns the filter.
        /// </summary>
        UiSupporting.ComboEditor.ComboContainer<T> SetupSelectionCombo<T>(XamComboEditor comboEditor, HistoryItemSelectionManager.ItemType itemType, Action<HashSet<T>, ItemSelectionViewTable<T>> getRecordsAction)
        {
            comboEditor.IsEditable = false;
            comboEditor.DisplayMemberPath = nameof(Infragistics.Windows.Editors.ComboBoxDataItem.DisplayText);
            comboEditor.SelectedValuePath = "Value";
            var combo = new UiSupporting.ComboEditor.ComboContainer<T>(comboEditor);

            comboEditor.DropDownOpening += (sender, args) =>
            {
                // Cancelling stops the editor's own list from opening; only the selection popup
                // appears.
                args.Cancel = true;

                var viewTable = new ItemSelectionViewTable<T>(this, combo);
                // With no selection, an empty set is used, so every row starts unchecked.
                var selectedValue = combo.ValueSet ?? new HashSet<T>();
                getRecordsAction(selectedValue, viewTable);

                _itemSelectionManager.ShowPopup(this, comboEditor, itemType, viewTable);
            };

            return combo;
        }

        /// <summary>
        /// Lists the users found in the history, sorted by name, with deleted users flagged and
        /// current selections checked.
        /// </summary>
        void GetUserViewRecords(HashSet<SpaceUserId> selectedValue, ItemSelectionViewTable<SpaceUserId> viewTable)
        {
            var records = ContentProcessor.GetHistoryUserIds()
                .Select(id => new ItemSelectionViewRecord<SpaceUserId>()
                {
                    IsDeleted = ContentProcessor.IsUserDeleted(id),
                    Name = ContentProcessor.GetUserName(id),
                    IsChecked = selectedValue.Contains(id),
                    Value = id
                })
                .OrderBy(r => r.Name);

            viewTable.SetRecords(records);
        }

        /// <summary>
        /// Lists the terminals found in the history by name; terminals get no deleted flag.
        /// </summary>
        void GetTerminalViewRecords(HashSet<TerminalId> selectedValue, ItemSelectionViewTable<TerminalId> viewTable)
        {
            var records = ContentProcessor.GetHistoryTerminalIds()
                .Select(id => new ItemSelectionViewRecord<TerminalId>()
                {
                    Name = ContentProcessor.GetTerminalName(id),
                    IsChecked = selectedValue.Contains(id),
                    Value = id
                })
                .OrderBy(r => r.Name);

            viewTable.SetRecords(records);
        }

        /// <summary>
        /// Lists every EditType except None, in enum order, named by the model manager's operation
        /// text.
        /// </summary>
        void GetEditTypeViewRecords(HashSet<EditType> selectedValue, ItemSelectionViewTable<EditType> viewTable)
        {
            var records = Enum.GetValues(typeof(EditType)).OfType<EditType>()
                .Where(e => e != EditType.None)
                .Select(e => new ItemSelectionViewRecord<EditType>()
                {
                    Name = _modelManager.GetOperationString(e),
                    IsChecked = selectedValue.Contains(e),
                    Value = e
                });

            viewTable.SetRecords(records);
        }

        /// <summary>
        /// Lists only tables that have history and that the user's DB permissions allow to be seen,
        /// sorted by name with deleted tables flagged.
        /// </summary>
        void GetTableViewRecords(HashSet<int> selectedValue, ItemSelectionViewTable<int> viewTable)
        {
            var idCreator = IdCreator;
            var dbPermissions = DbPermissions;

            // Used as the predicate given to GetNotEmptyTableValues: maps a table value to its id
            // and checks visibility.
            bool IsVisible(int value)
            {
                var tableId = idCreator.GetTableId(value);
                return dbPermissions.IsTableVisible(tableId);
            }

            var records = ContentProcessor.GetNotEmptyTableValues(IsVisible)
                .Select(value => new ItemSelectionViewRecord<int>()
                {
                    IsDeleted = ContentProcessor.IsTableDeleted(value),
                    Name = ContentProcessor.GetTableName(idCreator.GetTableId(value)),
                    IsChecked = selectedValue.Contains(value),
                    Value = value
                })
                .OrderBy(r => r.Name);

            viewTable.SetRecords(records);
        }

        /// <summary>
        /// Holds the database access lock while the target table is resolved and the record names
        /// are read; with no open database the using gets null and takes no lock.
        /// </summary>
        void GetRecordViewRecords(HashSet<int> selectedValue, ItemSelectionViewTable<int> viewTable)
        {
            using (OpenedDb?.BeginAccessLock())
            {
                var table = GetTargetTable(OpenedDb);
                var records = GetRecordViewRecordsInternal(table, selectedValue, viewTable);

                viewTable.SetRecords(records);
            }
        }

        /// <summary>
        /// Returns a table only when a database is open and exactly one table is selected in the
        /// table combo; otherwise null. Example: a table selection of {4} yields the table for
        /// value 4, while {4, 7} yields null.
        /// </summary>
        [CanBeNull]
        ITable GetTargetTable(IDatabase db)
        {
            if (db == null)
            {
                return null;
            }

            if (_tableCombo.ValueSet?.Count == 1)
            {
                var creator = new IdCreator(db);
                var tableValue = _tableCombo.ValueSet.First();
                var tableId = creator.GetTableId(tableValue);
                return db.GetTable(tableId);
            }

            return null;
        }

        /// <summary>
        /// Always lists the Deleted special row first. With one target table it then lists that
        /// table's displayable records, all checked when Normal was selected. Without a table it
        /// adds the Normal special row and a help message on how to pick records.
        /// </summary>
        IEnumerable<ItemSelectionViewRecord<int>> GetRecordViewRecordsInternal(ITable table, HashSet<int> selectedValue, IItemSelectionView viewTable)
        {
            var deletedViewRecord = GetSpecialViewRecord((int)RecordViewValue.Deleted, selectedValue);

            var normalValue = (int)RecordViewValue.Normal;
            var hasNormal = selectedValue.Contains(normalValue);

            var items = new List<ItemSelectionViewRecord<int>> { deletedViewRecord };

            if (table != null)
            {
                // Safe to take First here because a non-null table only comes from GetTargetTable,
                // which requires exactly one table value.
                var tableValue = _tableCombo.ValueSet.First();

                var recordItems = _modelManager.GetDisplayableRecordIds(table, tableValue)
                    .Select(recordId =>
                        new ItemSelectionViewRecord<int>
                        {
                            IsDeleted = table.GetRecord(recordId).IsDeleted,
                            Name = _modelManager.GetRecordName(table, tableValue, recordId),
                            IsChecked = hasNormal || selectedValue.Contains(recordId.Value),
                            Value = recordId.Value
                        });
                items.AddRange(recordItems);
            }
            else
            {
                var normalViewRecord = GetSpecialViewRecord(normalValue, selectedValue);
                items.Add(normalViewRecord);

                // The message drops its first clause, which asks to open a shared database, when
                // the open database is already shared.
                var isShare = OpenedDb?.IsShare() == true;
                viewTable.HelpMessageItem =
                    new Main.Parts.ItemSelection.HelpMessageItem()
                    {
                        Label = "レコードの指定方法",
                        Message =
                            $"{(isShare ? null : "共有データベースを開いた状態で、")}テーブルを一つだけ選ぶとレコードが指定出来ます。"
                    };
            }

            return items;
        }

        /// <summary>
        /// Builds a popup row for a special record value; the name comes from DbHistoryManager and
        /// the check state from the given set.
        /// </summary>
        static ItemSelectionViewRecord<int> GetSpecialViewRecord(int recordValue, HashSet<int> selectedValue)
        {
            var (recordName, _) = DbHistoryManager.GetSpecialRecordItem(recordValue);
            return new ItemSelectionViewRecord<int>
            {
                Name = recordName,
                IsChecked = selectedValue.Contains(recordValue),
                Value = recordValue
            };
        }

        /// <summary>
        /// Lists value lists that have history, sorted by name, with deleted ones flagged.
        /// </summary>
        void GetValueListViewRecords(HashSet<int> selectedValue, ItemSelectionViewTable<int> viewTable)
        {
            var records = ContentProcessor.GetNotEmptyValueListValues()
                .Select(value => new ItemSelectionViewRecord<int>()
                {
                    IsDeleted = ContentProcessor.IsValueListDeleted(value),
                    Name = ContentProcessor.GetValueListName(value),
                    IsChecked = selectedValue.Contains(value),
                    Value = value
                })
                .OrderBy(r => r.Name);

            viewTable.SetRecords(records);
        }

        /// <summary>
        /// Lists every known setting name in NamesDef order with its display name; it does not
        /// depend on the history content.
        /// </summary>
        void GetSettingViewRecords(HashSet<string> selectedValue, ItemSelectionViewTable<string> viewTable)
        {
            var records = NamesDef.SettingNames
                .Select(name => new ItemSelectionViewRecord<string>()
                {
                    Name = NamesDef.SettingDisplayName(name),
                    IsChecked = selectedValue.Contains(name),
                    Value = name
                });

            viewTable.SetRecords(records);
        }


        /// <summary>
        /// Builds each layout through the local helper, which creates it, lets the given method add
        /// its fields, and then appends it to the collection.
        /// </summary>
        void SetupLayout(FieldLayoutCollection fieldLayouts)
        {
            void ApplyLayout(Action<FieldLayout> applyAction)
            {
                var layout = new FieldLayout();
                applyAction(layout);
                fieldLayouts.Add(layout);
            }

            ApplyLayout(SetupLayoutParent);
            ApplyLayout(SetupLayoutChild);
        }

        /// <summary>
        /// Parent rows: hidden age columns, date, optional user, terminal, operation, target, an
        /// expandable Children field, and a hidden IsHidden field for the record filter.
        /// </summary>
        void SetupLayoutParent(FieldLayout layout)
        {
            // The key is the method name; SetupLayoutChild uses the same key to attach itself
            // below this layout.
            layout.Key = nameof(SetupLayoutParent);

            var fieldSet = new DataGridFieldSet<DbHistoryViewModel.ParentRecord>(layout.Fields, false);
            _dbAgeField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.DbAge));
            _dbAgeField.Width = FieldLength.Auto;
            _dbAgeField.Visibility = Visibility.Collapsed;

            _settingAgeField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.SettingAge));
            _settingAgeField.Width = FieldLength.Auto;
            _settingAgeField.Visibility = Visibility.Collapsed;

            var dateField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.DateTime));
            var editorStyle = new Style(typeof(Infragistics.Windows.Editors.XamDateTimeEditor));
            // Shows the history timestamp with date and long time in the grid cell.
            editorStyle.Setters.Add(new Setter(Infragistics.Windows.Editors.XamDateTimeEditor.MaskProperty, "yyyy/mm/dd {longtime}"));
            dateField.Settings.EditorStyle = editorStyle;
            dateField.Width = FieldLength.Auto;

            // The user-name column exists only when user control is on; otherwise the column is
            // never created.
            if (_useUserControl)
            {
                var userNameField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.UserName));
                userNameField.Settings.LabelMaxWidth = 200;
                userNameField.Width = FieldLength.Auto;
            }

            var terminalNameField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.TerminalName));
            terminalNameField.Settings.LabelMaxWidth = 200;
            terminalNameField.Width = FieldLength.Auto;

            var operationField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.Operation));
            operationField.Width = FieldLength.Auto;
            var targetField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.Target));
            targetField.Width = new FieldLength(300);

            // Marking Children as an expandable IList lets each parent row expand into child rows
            // laid out by SetupLayoutChild.
            var childrenField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.Children));
            childrenField.IsExpandable = true;
            childrenField.DataType = typeof(IList<DbHistoryViewModel.ChildRecord>);

            // RunFilter writes a row's visibility into IsHidden, and UpdateRecordFilter hides rows
            // where it is true; the column itself stays collapsed.
            var isHiddenField = fieldSet.CreateField(nameof(DbHistoryViewModel.ParentRecord.IsHidden));
            isHiddenField.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Child rows are indented one level and show only the hidden age, the operation and the
        /// target.
        /// </summary>
        void SetupLayoutChild(FieldLayout layout)
        {
            layout.Key = nameof(SetupLayoutChild);

            layout.ParentFieldName = nameof(DbHistoryViewModel.ParentRecord.Children);
            layout.ParentFieldLayoutKey = nameof(SetupLayoutParent);

            layout.Settings.DataRecordPresenterStyle = DataGridUtility.CreateRecordIndentStyle(1);

            var fieldSet = new DataGridFieldSet<DbHistoryViewModel.ChildRecord>(layout.Fields, false);
            _childDbAgeField = fieldSet.CreateField(nameof(DbHistoryViewModel.ChildRecord.ChildDbAge));
            _childDbAgeField.Width = FieldLength.Auto;
            _childDbAgeField.Visibility = Visibility.Collapsed;

            var operationField = fieldSet.CreateField(nameof(DbHistoryViewModel.ChildRecord.Operation));
            operationField.Width = FieldLength.Auto;
            var targetField = fieldSet.CreateField(nameof(DbHistoryViewModel.ChildRecord.Target));
            targetField.Width = new FieldLength(300);
        }

        /// <summary>
        /// Detail rows show a label, a read-only value with conditional formatting, and a narrow
        /// template button column whose background and enabled state are bound to the item's
        /// Button.
        /// </summary>
        void SetupDetailLayout(FieldLayoutCollection fieldLayouts)
        {
            var layout = new FieldLayout();
            var fieldSet = new DataGridFieldSet<DbHistoryViewModel.DetailItem>(layout);

            var labelField = fieldSet.CreateField(nameof(DbHistoryViewModel.DetailItem.Label));
            labelField.AllowEdit = false;
            labelField.Settings.CellValuePresenterStyle = (Style)Resources["DetailItemNameStyle"];
            labelField.Width = new FieldLength(100);

            var valueField = fieldSet.CreateField(nameof(DbHistoryViewModel.DetailItem.Value));
            valueField.IsReadOnly = true;
            valueField.Width = new FieldLength(160);
            ConditionalFormattingWindow.AddFormatBindings(valueField);

            var buttonFieldSet = fieldSet.CreateTemplateField(nameof(DbHistoryViewModel.DetailItem.Button));
            // TryFindResource gives null when no such template exists, and the button column then
            // uses no custom template.
            var buttonFieldTemplate = TryFindResource("ButtonFieldTemplate") as DataTemplate;
            buttonFieldSet.DisplayTemplate = buttonFieldTemplate;

            buttonFieldSet.AllowEdit = false;
            buttonFieldSet.Settings = new FieldSettings()
            {
                CellMinWidth = 28,
                CellMaxWidth = 28,
                CellMinHeight = 24
            };

            // The bindings go through DataItem, so each cell follows its own row's
            // Button.Background and Button.IsEnabled.
            buttonFieldSet.CellBindings.Add(new CellBinding()
            {
                Target = CellBindingTarget.CellValuePresenter,
                Property = nameof(Border.Background),
                Binding = new Binding($"DataItem.{nameof(DbHistoryViewModel.DetailItem.Button)}.{nameof(DbHistoryViewModel.Button.Background)}") { Mode = BindingMode.OneWay }
            });

            buttonFieldSet.CellBindings.Add(new CellBinding()
            {
                Target = CellBindingTarget.CellValuePresenter,
                Property = nameof(IsEnabled),
                Binding = new Binding($"DataItem.{nameof(DbHistoryViewModel.DetailItem.Button)}.{nameof(DbHistoryViewModel.Button.IsEnabled)}") { Mode = BindingMode.OneWay }
            });

            fieldLayouts.Add(layout);
        }


        // ================== 展開処理・更新処理 ==================

        // 初期起動時読込
        public async void InitRecords()
        {
            // On failure the window stays in Init mode. A context callback may still switch it to
            // FunctionOff or close it.
            var isSucceeded = await LoadRecords();
            if (isSucceeded)
            {
                SetMode(Mode.Normal);
            }
        }

        /// <summary>
        /// Fetches the history, wraps it in view records, binds them to the list grid, applies the
        /// current filter and, when a database is open, registers for data changes. Returns false
        /// when the fetch gives null.
        /// </summary>
        async Task<bool> LoadRecords()
        {
            // DB 取得
            var records = await GetHistory();
            if (records == null)
            {
                return false;
            }

            // 変換
            var viewRecords = CreateViewList(records);

            // ViewModel 設定
            ListDataGrid.DataSource = _viewCollection = new ObservableCollectionExtended<DbHistoryViewModel.ParentRecord>(viewRecords);

            // フィルター
            RunFilter();

            // リアルタイム更新用
            if (OpenedDb != null)
            {
                // Without an open database there are no live changes to follow, so UpdateUi is
                // never registered.
                _uiGlobal.RegisterDataChanged(this, UpdateUi, false);
            }

            return true;
        }

        /// <summary>
        /// Merges newer history into the shown list in place, so the grid does not have to rebind.
        /// It returns early when no database is open, when the ages match the last change, or when
        /// the fetch gives nothing.
        /// </summary>
        async void UpdateUi(DataChangeInfo changeInfo)
        {
            var db = OpenedDb;
            if (db == null)
            {
                return;
            }

            // Nothing changed since the last notification when both the DB age and the share
            // setting age are the same.
            if (changeInfo.LastDbAge == db.Age && changeInfo.LastShareSettingAge == db.ShareSettingAge)
            {
                return;
            }


            // 最新データのみ取得
            var records = await GetHistory();
            if (records == null || records.Length == 0)
            {
                return;
            }
            var headRecord = records.First();

            // Finds where the first fetched record already sits in the view; the three branches
            // below handle found further down, not found, and found at index 0.
            var headIndex = GetIndexOf(_viewCollection, headRecord.DbAge, headRecord.SettingAge);
            if (headIndex > 0)
            {
                // 最上部を一番新しいものに更新
                _viewCollection.RemoveRange(0, headIndex + 1);
                var newRecord = new DbHistoryViewModel.ParentRecord(records[0], _modelManager);
                _viewCollection.Insert(0, newRecord);
            }
            else if (headIndex < 0)
            {
                // 全更新
                _viewCollection.Clear();

                var viewRecords = CreateViewList(records);
                _viewCollection.AddRange(viewRecords);
                RunFilter();
                return;
            }

            // Compares against the last view entry to find which fetched records follow it; a
            // match at index 0 falls through to this step directly.
            var bottomViewRecord = _viewCollection.Last();
            var addRecords = GetRestViewList(records, bottomViewRecord);

            // 下に追加
            if (addRecords != null && addRecords.Count > 0)
            {
                _viewCollection.AddRange(addRecords);
            }

            RunFilter();
        }

        /// <summary>
        /// Linear search on both ages; returns -1 for a null list or when no entry matches.
        /// </summary>
        static int GetIndexOf(IList<DbHistoryViewModel.ParentRecord> viewRecords, long dbAge, long settingAge)
        {
            if (viewRecords == null)
            {
                return -1;
            }

            for (var i = 0; i < viewRecords.Count; i++)
            {
                var r = viewRecords[i];
                if (r.DbAge == dbAge && r.SettingAge == settingAge)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Searches the fetched array from the end for the record matching lastViewRecord and
        /// converts only what follows it. Example: with ten records and a match at index 7, records
        /// 8 and 9 are returned; with no match it returns null.
        /// </summary>
        [CanBeNull]
        IList<DbHistoryViewModel.ParentRecord> GetRestViewList(DbHistoryModel.ParentRecord[] records, DbHistoryViewModel.ParentRecord lastViewRecord)
        {
            var lastIndex = -1;
            for (var i = records.Length - 1; i >= 0; i--)
            {
                var r = records[i];
                if (r.DbAge == lastViewRecord.DbAge && r.SettingAge == lastViewRecord.SettingAge)
                {
                    lastIndex = i;
                    break;
                }
            }

            if (lastIndex < 0)
            {
                return null;
            }

            var target = records.Skip(lastIndex + 1);
            return CreateViewList(target);
        }

        List<DbHistoryViewModel.ParentRecord> CreateViewList(IEnumerable<DbHistoryModel.ParentRecord> records)
        {
            return records
                .Select(r => new DbHistoryViewModel.ParentRecord(r, _modelManager))
                .ToList();
        }

        /// <summary>
        /// Each fetch gets a fresh context that cancels once the window closes; a successful result
        /// also refreshes the status messages.
        /// </summary>
        async Task<DbHistoryModel.ParentRecord[]> GetHistory()
        {
            var context = CreateManagerContext();
            context.IsCancelFunc = () => _isClosed;

            var records = await _modelManager.GetHistory(context);
            if (records != null)
            {
                UpdateStatusMessage(records);
            }

            return records;
        }

        /// <summary>
        /// Both hints are hidden first. The backup-limit hint shows when the count reached the
        /// available maximum but is still below the paid maximum; in that case the method returns
        /// before the no-open-database hint.
        /// </summary>
        void UpdateStatusMessage(DbHistoryModel.ParentRecord[] records)
        {
            MaxCountHelpLink.Visibility = Visibility.Hidden;
            RecordNameMsgTextBlock.Visibility = Visibility.Hidden;

            // The lifted comparisons are false while _maxInfo is null, so no limit hint shows
            // then. Example: AvailableMax 100, PaidMax 1000 and 100 records show the hint; 1000
            // records skip it.
            if (records.Length >= _maxInfo?.AvailableMax)
            {
                if (records.Length < _maxInfo?.PaidMax)
                {
                    MaxCountHelpLink.Visibility = Visibility.Visible;
                    MaxCountHelpLink.SetHelp($@"更新履歴はバックアップの差分です。もっと古い更新履歴が必要な場合、
もっと古いバックアップを保存しておく必要があります。

有料スペースを使うと、最大 {_maxInfo.PaidMax.ToCommaString()} 個のバックアップが保存出来ます。
(バックアップは古いものから順に自動的に削除されます)");
                    return;
                }
            }

            // Without an open database, a message block is shown instead.
            if (OpenedDb == null)
            {
                RecordNameMsgTextBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The context reports back through callbacks: the limits are stored in _maxInfo, and the
        /// switch to FunctionOff and the close are posted to the dispatcher rather than run in
        /// place.
        /// </summary>
        DbHistoryModelManager.Context CreateManagerContext()
        {
            return new DbHistoryModelManager.Context()
            {
                UiGlobal = _uiGlobal,
                SetMaxAction = info => _maxInfo = info,
                NotAvailableAction = () => Dispatcher.BeginInvoke(new Action(() => SetMode(Mode.FunctionOff))),
                CloseAction = () => Dispatcher.BeginInvoke(new Action(Close))
            };
        }

        async void DetailButtonChecked(object sender, RoutedEventArgs e)
        {
            await UpdateDetail();
        }

        /// <summary>
        /// The control box is only set up when the body is visible, so the not-supported and
        /// function-off modes skip it.
        /// </summary>
        void ListDataGridLoaded(object sender, RoutedEventArgs e)
        {
            if (BodyGrid.Visibility != Visibility.Visible) return;

            DataGridHelper.InitializeControlBox(ListDataGrid, _controlBox);
        }

        /// <summary>
        /// Row changes reload the detail only while the detail toggle is on.
        /// </summary>
        async void ListDataGridRecordActivated(object sender, RecordActivatedEventArgs e)
        {
            if (DetailButton.IsChecked == false) return;

            await UpdateDetail();
        }

        /// <summary>
        /// Gives the data item of the active row, parent or child, as an IRecord, or null when no
        /// data row is active.
        /// </summary>
        [CanBeNull]
        DbHistoryViewModel.IRecord GetActiveRecord()
        {
            return (ListDataGrid.ActiveRecord as DataRecord)?.DataItem as DbHistoryViewModel.IRecord;
        }

        /// <summary>
        /// Hides the detail and disables Apply first, so a failed, stale or forbidden load never
        /// leaves the previous row's detail on screen.
        /// </summary>
        async Task UpdateDetail()
        {
            DetailGrid.Visibility = Visibility.Collapsed;

            BodyBorder.Visibility = Visibility.Visible;
            DetailUpdatingBlock.Visibility = Visibility.Collapsed;
            ApplyButton.IsEnabled = false;

            // Drops the token of any earlier detail request, so its cancel callback reports
            // cancellation from now on.
            _detailItemContext = null;

            var record = GetActiveRecord();
            if (record == null)
            {
                DetailUpdatingBlock.Visibility = Visibility.Collapsed;
                return;
            }

            DetailUpdatingBlock.Visibility = Visibility.Visible;
            var detailItem = await GetDetailItem(record);

            // The user may have moved to another row during the await; the result for the old row
            // is then dropped, and the newer call owns the panes.
            if (record != GetActiveRecord())
            {
                return;
            }

            DetailUpdatingBlock.Visibility = Visibility.Collapsed;
            if (detailItem == null)
            {
                return;
            }

            // Nothing is shown for rows the user is not allowed to see.
            if (!record.IsPermitted())
            {
                return;
            }

            // Starts a new breadcrumb trail whose root is the loaded detail.
            BreadcrumbNavigation.ClearItem();
            AddDetailItem(detailItem);

            // Apply is enabled only for target types that ApplyAndOpenCreator accepts.
            ApplyButton.IsEnabled = ApplyAndOpenCreator.CanApply(record.GetTargetType());
            DetailGrid.Visibility = Visibility.Visible;
            BodyBorder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the item's children and pushes it onto the breadcrumb; selecting the crumb later
        /// calls UpdateDetailItem with the same item.
        /// </summary>
        void AddDetailItem(DbHistoryViewModel.DetailItem detailItem)
        {
            UpdateDetailItem(detailItem);

            BreadcrumbNavigation.AddItem(detailItem, UpdateDetailItem);
        }

        void UpdateDetailItem(DbHistoryViewModel.DetailItem detailItem)
        {
            DetailDataGrid.DataSource = detailItem.Children;
        }

        /// <summary>
        /// Stores a new context as the current detail request; its cancel check turns true as soon
        /// as a later call or the window close replaces that field.
        /// </summary>
        async Task<DbHistoryViewModel.DetailItem> GetDetailItem(DbHistoryViewModel.IRecord record)
        {
            var context = CreateManagerContext();
            _detailItemContext = context;
            context.IsCancelFunc = () => _detailItemContext != context;

            return await _modelManager.GetDetail(context, record.GetDetailParam());
        }

        /// <summary>
        /// The event may come from outside the UI thread, so the message is posted to the
        /// dispatcher.
        /// </summary>
        void ErrorOccurred(object sender, MessageEventArgs e)
        {
            void Handler()
            {
                _uiGlobal.ShowMessage(e.Message);
            }

            Dispatcher.BeginInvoke(new Action(Handler));
        }


        /// <summary>
        /// Checks, in order, the History permission, that a row is active, and the PRO restriction;
        /// then asks for a file path and downloads the database as of the chosen row's ages.
        /// </summary>
        void DownloadButtonClick(object sender, RoutedEventArgs e)
        {
            const string caption = "DBダウンロード";

            if (!SpacePermissions.GetDbPermission(DbPermissionType.History, DbId))
            {
                _uiGlobal.ShowNotPermittedMessage(caption);
                return;
            }

            // UltimateParentRecord maps an active child row to its parent history entry, whose
            // ages define the download.
            var selectedRecord = ListDataGrid.ActiveRecord?.UltimateParentRecord as DataRecord;
            if (selectedRecord == null || !selectedRecord.IsDataRecord)
            {
                _uiGlobal.ShowMessage("ダウンロード対象を選択して下さい。", caption);
                return;
            }
            if (!_uiGlobal.Restriction.IsPro)
            {
                _uiGlobal.ShowRestrictionPro(caption, this);
                return;
            }

            selectedRecord.IsSelected = true;

            var dialog = SaveFileDialogHelper.GetDownloadDbDialog(_uiGlobal);
            var downloadFileName = ShareSpaceWindow.GetSimpleDbName(_dbName);
            dialog.SetFileName(downloadFileName);
            if (!dialog.ShowDialog())
            {
                return;
            }

            var path = dialog.FileName;

            var record = (DbHistoryViewModel.ParentRecord)selectedRecord.DataItem;
            var ages = new AgesInfo(record.DbAge, record.SettingAge);
            // Returns whether the download finished; only then is the user asked whether to open
            // the file.
            var downloaded = _management.DownloadDb(DbId, path, _uiGlobal.Restriction, _uiGlobal.TelNoSplitter, ages, this);

            if (downloaded)
            {
                var selectResult = _uiGlobal.ShowMessage("ダウンロードしたデータベースを開きますか？", "ダウンロード完了", MessageBoxButton.YesNo);
                if (selectResult == MessageBoxResult.Yes)
                {
                    MainWindow.OpenDbFile(path);
                }
            }
        }

        /// <summary>
        /// Checks the Restore permission and the selection, refuses a row equal to the last view
        /// entry, asks for confirmation, and runs the restore command with the row's ages.
        /// </summary>
        async void RestoreButtonClick(object sender, RoutedEventArgs e)
        {
            const string caption = "DBリストア";

            if (!SpacePermissions.GetDbPermission(DbPermissionType.Restore, DbId))
            {
                _uiGlobal.ShowNotPermittedMessage(caption);
                return;
            }

            var selectedRecord = ListDataGrid.ActiveRecord?.UltimateParentRecord as DataRecord;
            if (selectedRecord == null || !selectedRecord.IsDataRecord)
            {
                _uiGlobal.ShowMessage("リストア対象を選択して下さい。", caption);
                return;
            }

            selectedRecord.IsSelected = true;

            var record = (DbHistoryViewModel.ParentRecord)selectedRecord.DataItem;

            // The last view entry is treated as the current state, so restoring to it would change
            // nothing.
            if (record.AgeEquals(_viewCollection.LastOrDefault()))
            {
                _uiGlobal.ShowMessage($"リストア先は現在のデータと同じです。リストアする必要はありません。", caption);
                return;
            }


            var dateString = record.DateTime.ToString("yyyy/MM/dd H:mm:ss");

            var dbName = string.IsNullOrEmpty(_dbName) ? "データベース" : $"「{_dbName}」";
            var result = _uiGlobal.ShowMessage($"{dbName}のデータベース全体を\n{dateString} 時点にリストアします。\nよろしいですか？ (この操作は元に戻せません)", caption, MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK)
            {
                return;
            }


            var request = new ShareSpaceRequest
            {
                TargetDb = DbId.Value,
                TargetAges = new DbAgesContent { DbAge = record.DbAge, SettingAge = record.SettingAge },
            };

            // The main grid stays locked only while the command runs; a null response ends the
            // method with no success message and leaves the window open.
            using (_mainGridLocker.Lock())
            {
                var responses = await _management.RunCommand("RestoreDb", request);
                if (responses == null) return;
            }

            _uiGlobal.ShowMessage($"{dbName}をリストアしました。", caption);

            // Closes after a successful restore, because the listed history no longer matches the
            // database.
            Close();
        }


        /// <summary>
        /// Template button handler: moves into an item that has children by making it the new
        /// breadcrumb level.
        /// </summary>
        void NextLayerButtonClicked(object sender, RoutedEventArgs e)
        {
            var cell = DataGridUtility.GetCellValuePresenter(e.Source);
            if (!(cell.Record.DataItem is DbHistoryViewModel.DetailItem detailItem)) return;

            if (detailItem.HasChild)
            {
                AddDetailItem(detailItem);
            }
        }

        /// <summary>
        /// Opens a modal text window for items that carry long detail text; items without it do
        /// nothing.
        /// </summary>
        void DetailButtonClicked(object sender, RoutedEventArgs e)
        {
            var cell = DataGridUtility.GetCellValuePresenter(e.Source);
            if (!(cell.Record.DataItem is DbHistoryViewModel.DetailItem detailItem)) return;

            var detailText = detailItem.DetailText;
            if (detailText != null)
            {
                new DetailTextWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Title = detailText.Label,
                    ContentText = detailText.Text,
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Called by the selection popup as listener, so a changed selection filters the list at
        /// once.
        /// </summary>
        public void ItemSelectionUpdated()
        {
            RunFilter();
        }

        /// <summary>
        /// Builds a filter set from the date inputs and every combo when filtering is on, or an
        /// empty set when it is off. It runs each row's Filter, refreshes the grid's IsHidden
        /// filter and updates the counts.
        /// </summary>
        public void RunFilter()
        {
            var viewCollection = _viewCollection;
            if (viewCollection == null) return;

            DbHistoryModel.FilerSet filterSet;
            if (FilterButton.IsChecked == true)
            {
                // Runs before the combo sets are read, so the record selection is already trimmed
                // when it enters the new filter set.
                MaintainComboConsistency(_prevFilterSet);

                filterSet = new DbHistoryModel.FilerSet
                {
                    StartDateTime = StartDateTimeInput.GetDateTimeValue(),
                    EndDateTime = EndDateTimeInput.GetDateTimeValue(),

                    UserSet = _userCombo.ValueSet,
                    TerminalSet = _pcCombo.ValueSet,
                    EditTypeSet = _editTypeCombo.ValueSet,
                    TableSet = _tableCombo.ValueSet,
                    RecordSet = _recordCombo.ValueSet,
                    ValueListSet = _valueListCombo.ValueSet,
                    SettingSet = _settingCombo.ValueSet
                };
                _prevFilterSet = filterSet;
            }
            else
            {
                filterSet = new DbHistoryModel.FilerSet { };
            }

            // Must run before the rows are filtered, since each row's Filter call uses the set's
            // filter functions.
            filterSet.SetupFilterFunc();

            var visibleCount = 0;
            // Counts the rows whose Filter returns true as visible; the grid hides rows by
            // IsHidden through the record filter added next.
            foreach (var r in _viewCollection)
            {
                if (r.Filter(filterSet))
                {
                    visibleCount++;
                }
            }

            UpdateRecordFilter(ListDataGrid.FieldLayouts[0]);

            var totalCount = _viewCollection.Count;
            // Example: 50 rows with 30 visible give 20 hidden, shown with the available maximum.
            var hiddenCount = totalCount - visibleCount;
            _controlBox.SetCount(totalCount, hiddenCount, _maxInfo?.AvailableMax);
        }

        /// <summary>
        /// Record ids only mean something within one table. When the table choice is no longer
        /// exactly one, or the single table is not in the previous filter's non-empty table set,
        /// only the special Deleted and Normal values are kept in the record combo. Example: a
        /// previous table set {3}, a current {5} and records {Deleted, 12} become {Deleted}.
        /// </summary>
        void MaintainComboConsistency(DbHistoryModel.FilerSet prevfilterSet)
        {
            var prevTableSet = prevfilterSet?.TableSet ?? new HashSet<int>();

            if (_tableCombo.ValueSet?.Count != 1 || (prevTableSet.Count > 0 && !prevTableSet.Contains(_tableCombo.ValueSet.First())))
            {
                var selectedValue = _recordCombo.ValueSet;
                if (selectedValue != null)
                {
                    var specialValues = new[] { (int)RecordViewValue.Deleted, (int)RecordViewValue.Normal };
                    // The set holds both special values, so every special row rebuilt here is
                    // marked checked.
                    var hashSet = new HashSet<int>(specialValues);

                    var newRecords = specialValues.Where(val => selectedValue.Contains(val))
                        .Select(val => GetSpecialViewRecord(val, hashSet))
                        .ToArray();

                    ItemSelectionUtility.SetComboValue(_recordCombo, newRecords);
                }
            }
        }

        /// <summary>
        /// Replaces every record filter on the layout with one that hides rows whose IsHidden is
        /// true; re-adding it makes the grid check the rows again.
        /// </summary>
        static void UpdateRecordFilter(FieldLayout fieldLayout)
        {
            var filters = fieldLayout.RecordFilters;
            filters.Clear();

            var filter = new RecordFilter { FieldName = nameof(DbHistoryViewModel.ParentRecord.IsHidden) };
            filter.Conditions.Add(new ComparisonCondition(ComparisonOperator.NotEquals, true));
            filters.Add(filter);
        }


        /// <summary>
        /// Needs an open container and an active row; the main grid stays locked until the apply
        /// finishes.
        /// </summary>
        async void ApplyButtonClick(object sender, RoutedEventArgs e)
        {
            if (!_uiGlobal.HasContainer)
            {
                _uiGlobal.ShowMessage("データベースを開いてから実行して下さい。", "適用");
                return;
            }

            var record = GetActiveRecord();
            if (record == null)
            {
                return;
            }

            using (_mainGridLocker.Lock())
            {
                await ApplyAndOpen(record);
            }
        }

        /// <summary>
        /// Uses the detail request as a driver: the context carries the creator as DbItemCreator,
        /// GetDetail fills it, and RunResult then acts on what was collected. Only closing the
        /// window cancels the request.
        /// </summary>
        async Task ApplyAndOpen(DbHistoryViewModel.IRecord record)
        {
            var creator = new ApplyAndOpenCreator(_uiGlobal);

            var context = CreateManagerContext();
            context.IsCancelFunc = () => _isClosed;
            context.DbItemCreator = creator;


            await _modelManager.GetDetail(context, record.GetDetailParam());

            creator.RunResult();
        }

        /// <summary>
        /// Ctrl+Shift+Alt+D without key repeat toggles the three hidden age columns together; all
        /// follow the state of the DB age column.
        /// </summary>
        void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.D && !e.IsRepeat && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
            {
                var visibility = _dbAgeField.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                _dbAgeField.Visibility = visibility;
                _settingAgeField.Visibility = visibility;
                _childDbAgeField.Visibility = visibility;
            }
        }
    }
}
