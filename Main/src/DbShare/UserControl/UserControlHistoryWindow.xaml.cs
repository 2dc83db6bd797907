/*
 * Shows one share space's login and logout history in a grid and filters it in place. The
 * constructor wires every date input, selection combo, the description box and the filter button
 * so that each change calls RunFilter. It also queues InitRecords, which runs LoadRecords on a
 * worker thread. LoadRecords fetches the history blob list, downloads each blob and builds rows
 * through GetViewRecords, which also fills _nameStore. The selection combos open cached
 * item-selection popups built from _nameStore, and popup changes come back through
 * ItemSelectionUpdated. RunFilter does nothing until _viewRecords is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CommonData;
using DataStructure;
using DataStructure.UserControl;
using Infragistics.Controls.Editors;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Ribbon;
using JetBrains.Annotations;
using Main.Net;
using Main.Parts.Filter;
using Main.Parts.ItemSelection;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;
using UserControlType = WebApiCommon.ShareSpace.UserControl.UserControlType;

namespace Main.DbShare.UserControl
{
    public partial class UserControlHistoryWindow : Window, IItemSelectionEventListener
    {
        /// <summary>
        /// Only these two types are offered in the Operation popup; GetControlTypeViewRecords
        /// builds its list from this array in this order, not from the loaded history.
        /// </summary>
        private static readonly UserControlType[] SelectableControlTypes = { UserControlType.Login, UserControlType.Logout };

        // Common
        [NotNull]
        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Sent as TargetSpace in the history request made by LoadRecords.
        /// </summary>
        [NotNull]
        private readonly SpaceId _spaceId;

        /// <summary>
        /// Built with a fresh NetHelper in the constructor and used on the worker thread for the
        /// history command and for every blob download.
        /// </summary>
        [NotNull]
        private readonly ShareSpaceApiHelper _apiHelper;

        /// <summary>
        /// Window title captured before the space name is prefixed; used as the caption of the load
        /// error message.
        /// </summary>
        [NotNull]
        private readonly string _orgTitle;

        /// <summary>
        /// The ValueSet of each combo is read by RunFilter as a filter set and is used to pre-check
        /// items when its popup opens.
        /// </summary>
        [NotNull]
        private readonly ComboContainer<UserControlType> _operationCombo;

        [NotNull]
        private readonly ComboContainer<SpaceUserId> _userCombo;

        [NotNull]
        private readonly ComboContainer<TerminalId> _pcCombo;

        [NotNull]
        private readonly ComboContainer<DbId> _dbCombo;

        /// <summary>
        /// Receives the total and hidden row counts from RunFilter; it is attached to the grid only
        /// once the grid has loaded.
        /// </summary>
        [NotNull]
        private readonly UserControlHistoryGridControlBox _controlBox;

        // Other
        [NotNull]
        private readonly Dictionary<ItemType, ItemSelectionWindow> _itemSelectionWindowDic = new Dictionary<ItemType, ItemSelectionWindow>();

        /// <summary>
        /// Null until GetViewRecords finishes; while it is null, the user, PC and DB popups return
        /// without setting any records.
        /// </summary>
        [CanBeNull]
        private UserControlNameStore _nameStore;

        /// <summary>
        /// Holds the last filter set built while the filter button was checked; it is not changed
        /// when the filter is off.
        /// </summary>
        [CanBeNull]
        private UserControlHistoryFilterSet _prevFilterSet;

        /// <summary>
        /// Null until InitRecords assigns the loaded rows; RunFilter relies on this to skip work
        /// during loading.
        /// </summary>
        [CanBeNull]
        private UserControlHistoryViewRecord[] _viewRecords;

        /// <summary>
        /// Keys the popup window cache, and its Name attribute supplies each popup's title through
        /// NameAttribute.GetName.
        /// </summary>
        public enum ItemType
        {
            [Name("操作")]
            Operation,
            [Name("ユーザー")]
            User,
            [Name("PC")]
            Terminal,
            [Name("DB")]
            Db
        }

        /// <summary>
        /// Passes results from the worker thread back to InitRecords; a non-null Error means
        /// failure, and a null Records is replaced with an empty array.
        /// </summary>
        private class LoadContext
        {
            [CanBeNull]
            public string Error { get; set; }

            public UserControlHistoryViewRecord[] Records { get; set; }
        }

        /// <summary>
        /// InitializeComponent must run first because every named control below is used at once;
        /// _orgTitle is read before the prefix, so "Sales" with a title of "History" gives "Sales -
        /// History" while _orgTitle stays "History".
        /// </summary>
        public UserControlHistoryWindow([NotNull] UiGlobal uiGlobal, [NotNull] SpaceId spaceId, [CanBeNull] string spaceName)
        {
            InitializeComponent();

            // Common
            _uiGlobal = uiGlobal;
            _spaceId = spaceId;
            _apiHelper = new ShareSpaceApiHelper(new NetHelper());
            _orgTitle = Title;

            if (!String.IsNullOrEmpty(spaceName))
            {
                Title = spaceName + " - " + Title;
            }

            // 日時範囲（開始日時・終了日時）
            SetupDateTimeInput(D1StartDateTimeInput);
            SetupDateTimeInput(D1EndDateTimeInput);
            // The D1 and D2 start/end pairs each feed the matching D1/D2 fields of the filter set
            // in RunFilter.
            SetupDateTimeInput(D2StartDateTimeInput);
            SetupDateTimeInput(D2EndDateTimeInput);

            // 選択項目
            _operationCombo = SetupSelectionCombo<UserControlType>(ControlTypeComboEditor, ItemType.Operation, GetControlTypeViewRecords);
            // Each combo gets its own record builder, which is called every time its popup opens,
            // so popups reflect the current _nameStore and selection.
            _userCombo = SetupSelectionCombo<SpaceUserId>(UserComboEditor, ItemType.User, GetUserViewRecords);
            _pcCombo = SetupSelectionCombo<TerminalId>(PcComboEditor, ItemType.Terminal, GetTerminalViewRecords);
            _dbCombo = SetupSelectionCombo<DbId>(DbComboEditor, ItemType.Db, GetDbViewRecords);

            // 説明
            DescriptionTextBox.TextChanged += (_, _) => RunFilter();

            // Data Grid
            ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Select);
            // Sets label clicks back to the grid default after SetupDataGrid has applied its
            // select-mode settings.
            DataGrid.FieldSettings.LabelClickAction = LabelClickAction.Default;
            // The layout must be added before the control box and before RunFilter, which reads
            // FieldLayouts[0].
            SetupLayout(DataGrid.FieldLayouts);
            _controlBox = new UserControlHistoryGridControlBox(DataGrid);

            // Filter Button
            FilterButton.IsChecked = false;

            // Unchecking also reruns RunFilter, which then applies an empty filter set, so all
            // rows are counted as visible.
            FilterButton.Click += (_, _) => RunFilter();

            // Help Link
            DbHistoryHelpLink.SetHelp("各DBの更新内容を確認するには、DBを開いてから「更新履歴」を表示して下さい。");

            // Opens the usage web page through UiGlobal.
            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.app-vendor.example/_users/"));

            // フィルタパネルのリサイザー作成
            //   ※FilterPanel が表示されるまで子要素を制御できないようなので、
            //     FilterPanel の IsVisibleChanged イベントで制御する
            FilterPanel.IsVisibleChanged += FilterPanelIsVisibleChanged;

            // Control Box
            DataGrid.Loaded += DataGridLoaded;

            // Close Button
            CloseButton.Click += (_, _) => Close();

            // 履歴の読み込み
            Dispatcher.BeginInvoke(new Action(InitRecords), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Attaching the control box is deferred to the grid's Loaded event.
        /// </summary>
        private void DataGridLoaded(object sender, RoutedEventArgs e)
        {
            DataGridHelper.InitializeControlBox(DataGrid, _controlBox, null);
        }

        /// <summary>
        /// Gives all four date inputs the same DateTime width and mask and reruns the filter
        /// whenever a value changes.
        /// </summary>
        private void SetupDateTimeInput(XamDateTimeInput dateTimeInput)
        {
            // 入力エリア
            dateTimeInput.Setup(Application.Current, true, true);

            // 入力規制と項目サイズ
            const DataStructure.DataFormat format = DataStructure.DataFormat.DateTime;

            // Width and mask both come from the DateTime data format, so these inputs match the
            // format used by ConditionPane.
            dateTimeInput.Width = ConditionPane.GetDateTimeInputWidth(format);
            dateTimeInput.Mask = DataFormatDefines.GetMask(format);

            dateTimeInput.DropDownButtonDisplayMode = DropDownButtonDisplayMode.MouseOver;

            // 入力後の処理
            dateTimeInput.SetDateTimeChangedHandler((_, _) => RunFilter());
        }

        /// <summary>
        /// Columns are created by property name through nameof, so renaming a view record property
        /// keeps the grid in step. IsHidden is collapsed, but it must exist because
        /// UpdateRecordFilter filters on it.
        /// </summary>
        private void SetupLayout([NotNull] FieldLayoutCollection fieldLayouts)
        {
            var fieldLayout = new FieldLayout();
            var fieldSet = new DataGridFieldSet<UserControlHistoryViewRecord>(fieldLayout.Fields, false);

            var maskedStyle = new Style(typeof(Infragistics.Windows.Editors.XamDateTimeEditor));
            // The start and end columns show dates through this mask instead of the default editor
            // format.
            maskedStyle.Setters.Add(new Setter(Infragistics.Windows.Editors.XamMaskedEditor.MaskProperty, "yyyy/mm/dd {longtime}"));

            Field startDateTimeField = fieldSet.CreateField(nameof(UserControlHistoryViewRecord.StartDateTime));
            startDateTimeField.Settings.EditorStyle = maskedStyle;
            startDateTimeField.Width = FieldLength.Auto;

            Field endDateTimeField = fieldSet.CreateField(nameof(UserControlHistoryViewRecord.EndDateTime));
            endDateTimeField.Settings.EditorStyle = maskedStyle;
            endDateTimeField.Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.Operation)).Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.UserName)).Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.TerminalName)).Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.DbName)).Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.Description)).Width = FieldLength.Auto;
            fieldSet.CreateField(nameof(UserControlHistoryViewRecord.IsHidden)).Visibility = Visibility.Collapsed;

            fieldLayouts.Add(fieldLayout);
        }

        /// <summary>
        /// The combo editor is used only to display the current selection. Opening its dropdown is
        /// cancelled, and a fresh selection table is filled by getRecordsAction and shown in the
        /// cached popup for itemType.
        /// </summary>
        private ComboContainer<T> SetupSelectionCombo<T>([NotNull] XamComboEditor comboEditor, ItemType itemType, [NotNull] Action<HashSet<T>, ItemSelectionViewTable<T>> getRecordsAction)
        {
            comboEditor.IsEditable = false;
            comboEditor.DisplayMemberPath = "DisplayText";
            comboEditor.SelectedValuePath = "Value";

            var combo = new ComboContainer<T>(comboEditor);

            // 項目選択ポップアップを表示
            comboEditor.DropDownOpening += (_, args) =>
                                           {
                                               // ドロップダウンは表示しない
                                               args.Cancel = true;

                                               var viewTable = new ItemSelectionViewTable<T>(this, combo);
                                               // A combo with no ValueSet is treated as an empty
                                               // set, so the popup opens with nothing checked.
                                               HashSet<T> selectedValue = combo.ValueSet ?? new HashSet<T>();

                                               getRecordsAction(selectedValue, viewTable);

                                               ShowPopup(comboEditor, itemType, viewTable);
                                           };

            return combo;
        }

        /// <summary>
        /// Adds the resizers only the first time the panel becomes visible, then unsubscribes so
        /// they are never inserted twice; hiding the panel does nothing.
        /// </summary>
        private void FilterPanelIsVisibleChanged(object sender, [NotNull] DependencyPropertyChangedEventArgs e)
        {
            if (!FilterPanel.IsVisible)
            {
                return;
            }

            FilterPanel.IsVisibleChanged -= FilterPanelIsVisibleChanged;
            AddResizer(FilterPanel);
        }

        /// <summary>
        /// Walks the panel tree recursively and inserts a Resizer right after each combo, date
        /// input or text box. Nested panels are recursed into and never get a resizer themselves.
        /// The extra i++ steps over the inserted resizer, so [Label, Combo, TextBox] becomes
        /// [Label, Combo, Resizer, TextBox, Resizer] with each input visited once.
        /// </summary>
        private static void AddResizer([NotNull] Panel panel)
        {
            UIElementCollection children = panel.Children;

            for (int i = 0; i < children.Count; i++)
            {
                if (children[i] is not FrameworkElement childElement)
                {
                    continue;
                }

                // Panel
                if (childElement is Panel childPanel)
                {
                    AddResizer(childPanel);
                }

                // 入力
                else if (childElement is XamComboEditor or XamDateTimeInput or TextBox)
                {
                    var resizer = new Resizer { Target = childElement };
                    children.Insert(i + 1, resizer);
                    i++;
                }
            }
        }

        /// <summary>
        /// Popup windows are created lazily, one per ItemType, and reused; only the view table is
        /// new on each call.
        /// </summary>
        private void ShowPopup([NotNull] UIElement targetElement, ItemType itemType, IItemSelectionView viewTable)
        {
            if (!_itemSelectionWindowDic.TryGetValue(itemType, out ItemSelectionWindow window))
            {
                string title = NameAttribute.GetName(itemType);
                bool isDeletableItem = IsDeletableItem(itemType);

                _itemSelectionWindowDic[itemType] = window = new ItemSelectionWindow(title, isDeletableItem);
            }

            window.ShowPopup(this, targetElement, viewTable);
        }

        /// <summary>
        /// User and DB popups allow deletable items, matching the builders that set IsDeleted for
        /// users and DBs; an unknown enum value throws.
        /// </summary>
        private static bool IsDeletableItem(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Operation:
                case ItemType.Terminal:
                    return false;

                case ItemType.User:
                case ItemType.Db:
                    return true;

                default:
                    throw new ArgumentOutOfRangeException(nameof(itemType), itemType, null);
            }
        }

        private void GetControlTypeViewRecords([NotNull] HashSet<UserControlType> selectedValue, [NotNull] ItemSelectionViewTable<UserControlType> viewTable)
        {
            IEnumerable<ItemSelectionViewRecord<UserControlType>> viewRecords = SelectableControlTypes.Select(e => new ItemSelectionViewRecord<UserControlType>
                                                                                                                   {
                                                                                                                       Name = NameAttribute.GetName(e),
                                                                                                                       IsChecked = selectedValue.Contains(e),
                                                                                                                       Value = e
                                                                                                                   });

            viewTable.SetRecords(viewRecords);
        }

        /// <summary>
        /// Lists every user id found in the history, marking deleted users, sorted by display name.
        /// </summary>
        private void GetUserViewRecords([NotNull] HashSet<SpaceUserId> selectedValue, [NotNull] ItemSelectionViewTable<SpaceUserId> viewTable)
        {
            if (_nameStore == null)
            {
                return;
            }

            IOrderedEnumerable<ItemSelectionViewRecord<SpaceUserId>> sortedViewRecords = _nameStore.GetHistoryUserIds()
                                                              .Select(value => new ItemSelectionViewRecord<SpaceUserId>
                                                                               {
                                                                                   IsDeleted = _nameStore.IsDeleted(value),
                                                                                   Name = _nameStore.GetUserName(value),
                                                                                   IsChecked = selectedValue.Contains(value),
                                                                                   Value = value
                                                                               })
                                                              .OrderBy(r => r.Name);

            viewTable.SetRecords(sortedViewRecords);
        }

        /// <summary>
        /// Same as the user list but with no IsDeleted flag, in line with PC items being
        /// non-deletable.
        /// </summary>
        private void GetTerminalViewRecords([NotNull] HashSet<TerminalId> selectedValue, [NotNull] ItemSelectionViewTable<TerminalId> viewTable)
        {
            if (_nameStore == null)
            {
                return;
            }

            IOrderedEnumerable<ItemSelectionViewRecord<TerminalId>> sortedViewRecords = _nameStore.GetHistoryTerminalIds()
                                                             .Select(value => new ItemSelectionViewRecord<TerminalId>
                                                                              {
                                                                                  Name = _nameStore.GetTerminalName(value),
                                                                                  IsChecked = selectedValue.Contains(value),
                                                                                  Value = value
                                                                              })
                                                             .OrderBy(r => r.Name);

            viewTable.SetRecords(sortedViewRecords);
        }

        /// <summary>
        /// Lists every DB id found in the history, marking deleted DBs, sorted by display name.
        /// </summary>
        private void GetDbViewRecords([NotNull] HashSet<DbId> selectedValue, [NotNull] ItemSelectionViewTable<DbId> viewTable)
        {
            if (_nameStore == null)
            {
                return;
            }

            IOrderedEnumerable<ItemSelectionViewRecord<DbId>> sortedViewRecords = _nameStore.GetHistoryDbIds()
                                                              .Select(value => new ItemSelectionViewRecord<DbId>
                                                                               {
                                                                                   IsDeleted = _nameStore.IsDeleted(value),
                                                                                   Name = _nameStore.GetDbName(value),
                                                                                   IsChecked = selectedValue.Contains(value),
                                                                                   Value = value
                                                                               })
                                                              .OrderBy(r => r.Name);

            viewTable.SetRecords(sortedViewRecords);
        }

        /// <summary>
        /// Runs at Input priority after construction. The await resumes on the UI thread, so the
        /// grid and message pane can be touched afterwards. On error it shows the message under the
        /// original title and closes the window.
        /// </summary>
        private async void InitRecords()
        {
            var context = new LoadContext();

            await Task.Run(() => LoadRecords(context));

            // エラー落ち
            if (context.Error != null)
            {
                _uiGlobal.ShowMessage(context.Error, _orgTitle, MessageBoxButton.OK, null);
                Close();

                return;
            }

            // The same array is both the grid source and the list RunFilter walks, so RunFilter
            // must come after this assignment.
            DataGrid.DataSource = _viewRecords = context.Records ?? new UserControlHistoryViewRecord[0];
            RunFilter();

            // 処理中メッセージ非表示
            InitializingMsgPane.IsShown = false;
        }

        /// <summary>
        /// Turns raw history items into grid rows; logins are kept by session id so that the ones
        /// whose session is still alive are marked.
        /// </summary>
        [NotNull]
        private UserControlHistoryViewRecord[] GetViewRecords([NotNull] UserControlHistoryItemContent[] items, [NotNull] UserControlHistoryNameInfo nameInfo, [NotNull] long[] aliveSessions)
        {
            // The name store is built from the name info together with the items themselves.
            var nameStore = new UserControlNameStore(nameInfo, items);
            var sessionDic = new Dictionary<long, UserControlHistoryViewRecord>();
            var viewRecordList = new List<UserControlHistoryViewRecord>();

            foreach (UserControlHistoryItemContent item in items)
            {
                UserControlType controlType = item.GetControlType();
                long sessionId = item.GetSessionId();

                var viewRecord = new UserControlHistoryViewRecord(item, nameStore);

                // Login rows are indexed by session id. A later login with the same id overwrites
                // the earlier one, so only the last one, in the order set by LoadRecords, gets a
                // login description.
                if (controlType == UserControlType.Login)
                {
                    sessionDic[sessionId] = viewRecord;
                }

                viewRecordList.Add(viewRecord);
            }

            // セッション終了の無いログイン
            var aliveSessionSet = new HashSet<long>(aliveSessions);

            // Each indexed login is told whether its session is listed as alive. For example,
            // logins for sessions 5 and 7 with aliveSessions [7] get false and true.
            foreach (KeyValuePair<long, UserControlHistoryViewRecord> pair in sessionDic)
            {
                long sessionId = pair.Key;
                UserControlHistoryViewRecord viewRecord = pair.Value;
                bool isAlive = aliveSessionSet.Contains(sessionId);

                viewRecord.SetLoginDescription(isAlive);
            }

            // Set here on the worker thread before the rows are returned, so the popups have names
            // once the grid is filled.
            _nameStore = nameStore;

            return viewRecordList.ToArray();
        }

        /// <summary>
        /// Runs off the UI thread: asks the server for the history blobs of the space, downloads
        /// every blob and builds the rows. A failure is left in context.Error.
        /// </summary>
        private void LoadRecords([NotNull] LoadContext context)
        {
            // Each API call is blocked on with RunSync, since this method already runs off the UI
            // thread.
            var request = new ShareSpaceRequest { TargetSpace = _spaceId.Value };
            var response = RunSync(_apiHelper.RunAsync(ShareSpaceCommand.GetUserControlHistory, request));
            // A null response is reported as a communication error, while a server error has the
            // server's text appended.
            if (response == null)
            {
                context.Error = "通信エラーです。しばらくしてから再度実行して下さい。";
                return;
            }
            if (response.HasError)
            {
                context.Error = "エラーです。" + response.Error;
                return;
            }

            var info = response.UserHistory;
            var items = new List<UserControlHistoryItemContent>();
            // A null info or BlobNames means no downloads, so info.ContainerUri is only read when
            // info is non-null. Blobs with null content or Items add nothing.
            foreach (var blobName in info?.BlobNames ?? new string[0])
            {
                var content = RunSync(_apiHelper.DownloadBlobAsync<UserControlHistoryContent>(info.ContainerUri, blobName));
                if (content?.Items != null)
                {
                    items.AddRange(content.Items);
                }
            }

            // Items from all blobs are merged and sorted by I, which fixes the grid order and
            // which login wins per session. Missing name info and alive sessions become empty
            // defaults.
            context.Records = GetViewRecords(items.OrderBy(item => item.I).ToArray(),
                info?.NameInfo ?? new UserControlHistoryNameInfo(), info?.AliveSessions ?? new long[0]);
        }

        /// <summary>
        /// Blocks until the task ends; a faulted task makes Wait throw an AggregateException.
        /// </summary>
        private static T RunSync<T>(Task<T> task)
        {
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// Called by the item-selection popups, whose view tables are constructed with this window
        /// as their first argument.
        /// </summary>
        public void ItemSelectionUpdated()
        {
            RunFilter();
        }

        /// <summary>
        /// Builds a filter set from the inputs only when the filter button is checked, and
        /// otherwise uses an empty one. It runs Filter on every row, then refreshes the grid filter
        /// and the counts.
        /// </summary>
        public void RunFilter()
        {
            if (_viewRecords == null)
            {
                return;
            }

            UserControlHistoryFilterSet filterSet;

            // IsChecked is nullable, and only an explicit true applies the inputs.
            if (FilterButton.IsChecked == true)
            {
                filterSet = new UserControlHistoryFilterSet
                            {
                                D1StartDateTime = D1StartDateTimeInput.GetDateTimeValue(),
                                D1EndDateTime = D1EndDateTimeInput.GetDateTimeValue(),
                                D2StartDateTime = D2StartDateTimeInput.GetDateTimeValue(),
                                D2EndDateTime = D2EndDateTimeInput.GetDateTimeValue(),

                                ControlTypeSet = _operationCombo.ValueSet,
                                UserSet = _userCombo.ValueSet,
                                TerminalSet = _pcCombo.ValueSet,
                                DbSet = _dbCombo.ValueSet,

                                Description = DescriptionTextBox.Text
                            };

                _prevFilterSet = filterSet;
            }
            else
            {
                filterSet = new UserControlHistoryFilterSet();
            }

            // Must be called before any row's Filter uses the set.
            filterSet.SetupFilterFunc();

            int resultRowCount = 0;

            foreach (UserControlHistoryViewRecord viewRecord in _viewRecords)
            {
                if (viewRecord.Filter(filterSet))
                {
                    resultRowCount++;
                }
            }

            // Index 0 is the layout added in SetupLayout.
            FieldLayout fieldLayout = DataGrid.FieldLayouts[0];
            UpdateRecordFilter(fieldLayout);

            int totalRowCount = _viewRecords.Length;
            // The control box gets the total and the rows for which Filter returned false. For
            // example, 100 rows with 30 true results give SetCount(100, 70).
            int filteredRowCount = totalRowCount - resultRowCount;
            _controlBox.SetCount(totalRowCount, filteredRowCount);
        }

        /// <summary>
        /// Rebuilds the layout's record filters as one condition that shows only rows whose
        /// IsHidden is not true.
        /// </summary>
        private static void UpdateRecordFilter([NotNull] FieldLayout fieldLayout)
        {
            RecordFilterCollection recordFilters = fieldLayout.RecordFilters;

            recordFilters.Clear();

            var recordFilter = new RecordFilter { FieldName = nameof(UserControlHistoryViewRecord.IsHidden) };
            recordFilter.Conditions.Add(new ComparisonCondition(ComparisonOperator.NotEquals, true));

            recordFilters.Add(recordFilter);
        }
    }
}
