/*
 * Connects an Infragistics XamDataGrid to a database table for record editing. It builds a
 * ViewTable as the grid's data source and sends grid events (cell changes, text input, activation,
 * deletion, selection, double-click) through permission checks and an edit context. Data-change
 * notifications arrive through UpdateUi, which compares the change's starting age with the table's
 * schema, link and data ages. From that it chooses whether to rebuild the ViewTable, re-filter the
 * records or only refresh cells. Leaving editing mode goes through CanChangeEditingMode, which may
 * commit or discard pending edits. Page moves requested while records reload are queued and
 * replayed afterwards, and most handlers return early once Dispose has set the disposed flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Filter;
using DataStructure.Permissions;
using DataStructure.Settings;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using UiSupporting.Dialogs;
using UiSupporting.DataGrid.Sort;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using UtilitiesLib.Log;
using Logger = UtilitiesLib.Log.Logger;

namespace UiSupporting.DataGrid
{
    /// <summary>
    /// One instance serves one grid and one table. The constructor wires every collaborator and
    /// registers for data-change notifications, and the ViewTable is only created later inside
    /// UpdateUiInternal, so members reached before that see a null _viewTable.
    /// </summary>
    public class DataGridController : IDataCommittable, IDataEditable, IDisposable, ITablePageSupporter
    {
        private static readonly Logger Log = Logger.Get("DataGridController");
        /// <summary>
        /// Child logger used only for the per-event detail lines written by the cell-change,
        /// text-input and record-activation handlers.
        /// </summary>
        private static readonly Logger LogDetail = Log.GetChild("DataGridController", false);
        private const bool TimeLog = false;

        #region public member variables

        // Nested Class

        public class Config
        {
            /// <summary>
            /// Passed unchanged to DataGridHelper; the controller itself never invokes it.
            /// </summary>
            public Action<IField, IList<object>> MakeFilterMenuAction;

            /// <summary>
            /// When true, activating a different root record commits the previously active one, and
            /// the flag is also handed to every ViewTable built in UpdateViewTable.
            /// </summary>
            public bool AutoCommit { get; set; }
            /// <summary>
            /// When true, editing a cell, starting an add, deleting child rows or reordering child
            /// rows switches the refresher into editing mode first; when false EditingModeOnIfAuto
            /// reports success without touching the mode.
            /// </summary>
            public bool AutoEditingModeOn { get; set; }
            /// <summary>
            /// Only read in the constructor, where it makes the grid go inactive on focus loss
            /// unless the helper reports that an edit dialog is opening.
            /// </summary>
            public bool InactiveWhenLostFocus { get; set; }
            /// <summary>
            /// When set, this replaces the filter query in UpdateViewRecordsInternal and makes the
            /// record total shown in the control box equal the alive count instead of the table's
            /// full record count.
            /// </summary>
            public Func<IList<RecordId>> GetVisibleRecordIdsFunc { get; set; }
            public DataGridFieldWidthContent FieldWidthContent { get; set; }
            public IZoomValueKeeper ZoomValueKeeper { get; set; }
            public AggregateManager AggregateManager { get; set; }
            public bool RecordOrdering { get; set; }
            /// <summary>
            /// Copied onto each new ViewTable's FailedAction.
            /// </summary>
            public Action<EditingResult> FailedAction { get; set; }
            /// <summary>
            /// Optional; when present it is given the grid in the constructor and told to reapply
            /// expansion whenever the ViewTable is rebuilt or its record collection changes.
            /// </summary>
            public RecordExpansionController RecordExpansionController { get; set; }
            public Func<ICardBinder> GetCardBinderFunc { get; set; }
            public bool IsLayoutEditing { get; set; }

            /// <summary>
            /// Defaults: auto commit and automatic editing mode are on, everything else is off or
            /// null, so new Config() gives a plain editable grid with filtering done by the
            /// controller.
            /// </summary>
            public Config()
            {
                AutoCommit = true;
                AutoEditingModeOn = true;
                InactiveWhenLostFocus = false;
                GetVisibleRecordIdsFunc = null;
                FieldWidthContent = null;
                ZoomValueKeeper = null;
                MakeFilterMenuAction = null;
                AggregateManager = null;
                RecordOrdering = false;
                FailedAction = null;
                RecordExpansionController = null;
                GetCardBinderFunc = null;
                IsLayoutEditing = false;
            }
        }

        #endregion

        #region private member variables

        private readonly UiGlobal _uiGlobal;
        private readonly XamDataGrid _dataGrid;
        private readonly DataGridRefresher _dataGridRefresher;
        private readonly DataGridHelper _helper;
        /// <summary>
        /// Holds the permission and caption callbacks for the record-selector popup;
        /// DataGridRecordsDeleting reuses the same callbacks so both paths apply one rule.
        /// </summary>
        private readonly RecordControlParam _recordControlParam;
        private readonly DataGridUsageInfoManager _usageInfoManager;

        private readonly ITable _table;
        private readonly RecordExpansionController _recordExpansionController;
        private readonly SortHelper _childRecordSortHelper;
        private readonly bool _autoCommit;
        private readonly bool _autoEditingModeOn;
        private readonly Action<EditingResult> _failedAction;
        /// <summary>
        /// Record ids pinned to the top by FixRecord; the Contains checks keep each id in the list
        /// at most once and skip records already in the requested state.
        /// </summary>
        private readonly List<RecordId> _fixedRecordIdList = new List<RecordId>();
        /// <summary>
        /// Shared by the CellChanged and PreviewTextInput wrappers and guarded during the deferred
        /// error recovery in CellEditing, so the end-edit and start-edit commands run there do not
        /// re-enter either handler.
        /// </summary>
        private readonly NonReentrantBlock _cellChangedBlock = new NonReentrantBlock();
        /// <summary>
        /// Marked as running while UpdateViewRecordsInternal queries filtered ids; SetFilter then
        /// only stores the new condition group and leaves it to the query loop to pick it up.
        /// </summary>
        private readonly NonReentrantBlock _setFilterBlock = new NonReentrantBlock();
        /// <summary>
        /// Collects page changes and record jumps requested while UpdateViewRecords is reloading,
        /// and replays them once the reload scope has ended.
        /// </summary>
        private readonly PendingPageChanger _pendingPageChanger = new PendingPageChanger();
        private readonly Func<IList<RecordId>> _getVisibleRecordIdsFunc;

        private IDatabase Db { get { return _table.Db; } }
        private DbPermissionsHolder DbPermissions { get { return _uiGlobal.DbPermissions; } }

        private IconManager _iconManager;
        private ViewTable _viewTable;
        /// <summary>
        /// Root record of the last activated grid row, used to detect a real change of root record
        /// and to know which record to auto-commit.
        /// </summary>
        private Record _oldRootRecord;
        private bool _isDisposed = false;
        /// <summary>
        /// Highest age passed to UpdateViewRecords, -1 until the first reload; SetFilter, reload
        /// requests and UpdateViewRecordsAgain reuse it as their starting age.
        /// </summary>
        private long _lastAgeOnUpdateRecords = -1;
        /// <summary>
        /// Current filter; compared by Equals in SetFilter and re-read in the query loop to detect
        /// a change made during an asynchronous query.
        /// </summary>
        private FilterConditionGroup _conditionGroup;

        #endregion

        #region public properties

        /// <summary>
        /// Evaluated once from the Add permission in the constructor; when false the grid's add row
        /// is disabled in Setup and UpdateAllowAddNew leaves the setting alone.
        /// </summary>
        public bool AllowAddRecord { get; }

        /// <summary>
        /// When false, DataGridEditModeStarting cancels every cell edit and double-clicks do
        /// nothing.
        /// </summary>
        public bool CanEdit { get; set; }

        /// <summary>
        /// True only while DataGridPreviewTextInput runs; the Disposer there resets it even on
        /// early return.
        /// </summary>
        public bool InTextInput { get; private set; }

        #endregion

        #region public internal properties

        public DataGridHelper Helper { get { return _helper; } }

        public DataGridRefresher Refresher { get { return _dataGridRefresher; } }

        public bool IsEditingMode { get { return Refresher.IsEditingMode; } }

        #endregion

        #region public events

        /// <summary>
        /// These three start with an empty delegate, so they are raised without a null check; the
        /// four events below are null-checked instead.
        /// </summary>
        public event EventHandler EditStatusChanged = (a, b) => { };
        public event EventHandler<RecordEventArgs> RecordAdded = (a, b) => { };
        public event EventHandler<RecordsEventArgs> OpenRecords = (a, b) => { };

        public event EventHandler TableDeleted;
        public event EventHandler SchemaChanged;
        public event EventHandler RecordCollectionChanged;

        public event EventHandler<RecordEventArgs> ActiveRecordChanged;

        #endregion

        #region constructor and initializer

        public DataGridController(UiGlobal uiGlobal, XamDataGrid dataGrid, ITable table, Config config = null,
            DataGridUsageInfoManager usageInfoManager = null)
        {
            _uiGlobal = uiGlobal;
            _dataGrid = dataGrid;
            _table = table;
            _dataGridRefresher = new DataGridRefresher(dataGrid, table);
            // The refresher asks CanChangeEditingMode before switching modes, so leaving editing
            // mode can prompt the user to commit or discard.
            _dataGridRefresher.SetCanChangeEditingModeFunc(CanChangeEditingMode);
            _dataGridRefresher.EditingModeChanged += DataGridRefresherEditingModeChanged;

            if (config == null) config = new Config();

            if (config.AggregateManager != null) {
                // Adding an aggregate item reruns aggregation on whichever ViewTable is current,
                // and does nothing before one exists.
                config.AggregateManager.AggregateItemAdded += (sender, args) => {
                    _viewTable?.RunAggregate();
                };
            }

            // CellEditing is given to the helper as the callback that starts an edit context for a
            // cell.
            _helper = new DataGridHelper(uiGlobal, dataGrid, table,
                cell => CellEditing(cell),
                config.FieldWidthContent, config.ZoomValueKeeper, config.MakeFilterMenuAction,
                config.AggregateManager, true, recordOrdering: config.RecordOrdering,
                getCardBinderFunc: config.GetCardBinderFunc, isLayoutEditing: config.IsLayoutEditing);

            _recordControlParam = new RecordControlParam {
                CanOpenRecordFunc = CanOpenRecord, CanDeleteRecordFunc = CanDeleteRecord,
                GetDeleteRecordCaptionFunc = GetDeleteRecordCaption
            };
            _helper.SetupRecordSelectorPopup(_recordControlParam);

            // Sorting is allowed only if editing mode can be left, so a sort request first tries
            // to end editing and is refused when that fails.
            _helper.SortManager.CanSortFunc = () => _dataGridRefresher.SetEditingMode(false, true);
            _helper.ControlBox.FirstButtonAction = ControlBoxFirstButtonAction;
            _helper.ControlBox.LastButtonAction = ControlBoxLastButtonAction;
            _helper.ControlBox.RecordAdded += ControlBoxRecordAddedHandler;
            _helper.ControlBox.RecordDuplicated += ControlBoxRecordDuplicatedHandler;

            _usageInfoManager = usageInfoManager;

            _recordExpansionController = config.RecordExpansionController;
            _recordExpansionController?.Setup(dataGrid);

            // Second SortHelper used for dragging child rows; CanHandle limits it to rows whose
            // data item is a ViewChildRecord.
            _childRecordSortHelper = new SortHelper(dataGrid, true, false, false, _helper.ZoomBox, false) {
                CanHandleFunc = ChildRecordSortHelperCanHandle
            };
            _childRecordSortHelper.OrderChanging += ChildRecordSortHelperOrderChanging;

            _getVisibleRecordIdsFunc = config.GetVisibleRecordIdsFunc;
            _autoCommit = config.AutoCommit;
            _autoEditingModeOn = config.AutoEditingModeOn;
            _failedAction = config.FailedAction;

            // Checked once here, so later permission changes do not alter the add row until a new
            // controller is built.
            AllowAddRecord = DbPermissions.IsRecordEditable(EditPermissionType.Add, table.Id);
            CanEdit = true;

            if (config.InactiveWhenLostFocus)
                dataGrid.SetInactiveWhenLostFocus(_helper.IsEditDialogOpening);

            // Runs after all fields above are set, because the event handlers it attaches read
            // them.
            Setup(dataGrid);

            // Registers UpdateUi as the data-change callback; this is the path through which the
            // ViewTable is first created.
            _uiGlobal.RegisterDataChanged(dataGrid, UpdateUi);
        }

        private bool CanOpenRecord(Record uiRecord)
        {
            return DbPermissions.IsTableVisible(_table.Id);
        }

        /// <summary>
        /// A child row under a root that is still being added can always be deleted; otherwise
        /// removing a child row counts as changing its parent record and needs Change permission,
        /// while a root row needs Delete permission.
        /// </summary>
        private bool CanDeleteRecord(Record uiRecord)
        {
            var isChildRecord = IsChildRecord(uiRecord);
            if (isChildRecord) {
                var viewRootRecord = DataGridHelper.GetViewRootRecord(uiRecord.UltimateParentRecord);
                if (viewRootRecord?.IsNewRecord == true) {
                    return true;
                }
            }

            var editingType = isChildRecord ? EditPermissionType.Change : EditPermissionType.Delete;
            return DbPermissions.IsRecordEditable(editingType, _table.Id);
        }

        private static string GetDeleteRecordCaption(Record uiRecord)
        {
            // Returns a record-change caption for child rows and a record-delete caption for root
            // rows, matching the permission that CanDeleteRecord checks.
            return IsChildRecord(uiRecord) ? "レコード変更" : "レコード削除";
        }

        /// <summary>
        /// Dialog caption shared by the selection-delete path and DataGridRecordsDeleting.
        /// </summary>
        internal const string RecordDeletionCaption = "行削除";

        private static bool IsChildRecord(Record uiRecord)
        {
            // A row is a child when its ultimate parent is some other row; null counts as not a
            // child.
            return uiRecord != null && uiRecord.UltimateParentRecord != uiRecord;
        }

        /// <summary>
        /// Record selectors sit above the cells, fields can only be moved within their logical row,
        /// and fixed fields use a splitter.
        /// </summary>
        private static void SetFieldLayout(FieldLayoutSettings fieldLayoutSettings)
        {
            fieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.AboveCellArea;
            fieldLayoutSettings.AllowFieldMoving = AllowFieldMoving.WithinLogicalRow;
            fieldLayoutSettings.FixedFieldUIType = FixedFieldUIType.Splitter;
        }

        private void Setup(XamDataGrid dataGrid)
        {
            dataGrid.SetupDataGrid(DataGridSettingMode.Edit);

            SetFieldLayout(dataGrid.FieldLayoutSettings);
            // Field fixing is switched off after the layout settings are applied; pinning in this
            // controller is done per record by FixRecord.
            dataGrid.FieldSettings.AllowFixing = AllowFieldFixing.No;

            if (!AllowAddRecord) {
                dataGrid.FieldLayoutSettings.AllowAddNew = false;
            }

            // Both handlers are wrapped with the same block, so a cell change cannot start while
            // text input is being handled and the other way round.
            dataGrid.CellChanged += NonReentrant
                .Get<CellChangedEventArgs>(DataGridCellChanged, _cellChangedBlock);
            dataGrid.PreviewTextInput += NonReentrant
                .GetTextComposition(DataGridPreviewTextInput, _cellChangedBlock);

            dataGrid.RecordActivatedDirect += DataGridRecordActivatedDirect;
            dataGrid.RecordsDeleting += DataGridRecordsDeleting;

            dataGrid.SelectedItemsChanging += DataGridSelectedItemsChanging;
            dataGrid.SelectedItemsChanged += DataGridSelectedItemsChanged;
            dataGrid.EditModeStarting += DataGridEditModeStarting;
            dataGrid.EditModeStarted += DataGridEditModeStarted;
            // Forwarded to the helper through a lambda so that nothing reaches it after disposal.
            dataGrid.EditModeEnding += (sender, args) => {
                if (_isDisposed) return;
                _helper.EditModeEndingHandler(sender, args);
            };
            dataGrid.CellDeactivatingDirect += DataGridCellDeactivating;
            dataGrid.PreviewMouseDoubleClick += DataGridMouseDoubleClick;

            _helper.OpenRecords += (sender, args) => {
                if (_isDisposed) return;
                OpenRecords(this, args);
            };
        }

        #endregion

        #region private event handlers

        /// <summary>
        /// Registered as a plain callback, so it is async void and only forwards to
        /// UpdateUiInternal.
        /// </summary>
        private async void UpdateUi(DataChangeInfo changeInfo)
        {
            await UpdateUiInternal(changeInfo);
        }

        /// <summary>
        /// 表示更新のメイン処理。タスクの実行を伴うのでawaitすることも可能。
        /// </summary>
        /// <param name="changeInfo">DB変更情報。</param>
        /// <param name="shouldUpdateRecords">true をセットすると強制的にレコードを更新する。</param>
        /// <returns>Task。</returns>
        private async Task UpdateUiInternal(DataChangeInfo changeInfo, bool shouldUpdateRecords = false)
        {
            if (_isDisposed) return;
            // Tells the ViewTable that a new age arrived before any decision is made.
            _viewTable?.AgeUpdated();

            // Captured before the lock, so every branch below uses the editing state as it was
            // when the notification arrived.
            var isEditingMode = _dataGridRefresher.IsEditingMode;
            var fromAge = changeInfo.LastDbAge;

            var isSchemaDeleted = false;
            var isSchemaChanged = false;

            // The access lock is held across the whole decision and update, including the awaited
            // reload.
            using (Db.BeginAccessLock()) {
                // A deleted table only sets a flag here; TableDeleted is raised after the lock is
                // released.
                if (_table.IsDeleted) {
                    if (this._isDisposed) return;

                    isSchemaDeleted = true;
                } else {
                    // The schema changed since this notification's starting age, for example
                    // fromAge 10 against schema age 12, so the ViewTable and columns are rebuilt
                    // and records are reloaded.
                    if (fromAge < _table.GetSchemaDynamicAge()) {
                        UpdateViewTable();
                        isSchemaChanged = true;
                        shouldUpdateRecords = true;
                    } else if (!isEditingMode && fromAge < _table.GetLinkAge()) {
                        shouldUpdateRecords = true;
                    }

                    if (shouldUpdateRecords) {
                        await UpdateViewRecords(fromAge);

                    } else {
                        // Without a reload, cells are refreshed only if the database moved past
                        // fromAge or the change is flagged as current; children and the record
                        // count are refreshed only when this table itself changed.
                        if (fromAge < Db.Age || changeInfo.IsNowUpdated) {
                            if (fromAge < _table.Age) _viewTable?.RefreshChildren(fromAge);
                            _dataGridRefresher.Refresh();
                            _viewTable?.RunAggregate();
                            if (fromAge < _table.Age) UpdateRecordCount();
                        }
                    }
                }

                // Data of this table changed while editing; the usage-info manager is told and
                // gets EndEditingMode as the action it may call.
                if (isEditingMode && fromAge < _table.Age) {
                    _usageInfoManager?.UpdatedInEditingMode(EndEditingMode);
                }
            }

            // Events are raised outside the lock, and SchemaChanged is suppressed for the
            // initializing notification.
            if (isSchemaDeleted) {
                TableDeleted?.Invoke(this, EventArgs.Empty);
            } else if (isSchemaChanged && !changeInfo.IsInitializing) {
                SchemaChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void EndEditingMode()
        {
            _dataGridRefresher.SetEditingMode(false, true);
        }

        private void ViewTableFailingAction(EditingResult result)
        {
            // Only failures whose exception implements ICellIndicator name a record and field; any
            // other failure is ignored here.
            if (!(result.Exception is ICellIndicator cellIndicator)) return;

            SetActiveAndEdit(cellIndicator.Record, cellIndicator.FieldId);
        }

        /// <summary>
        /// Maps a database record to its grid row by going through its root record, the matching
        /// view root record and the grid's DataRecord, then activates that row and puts the named
        /// field's cell into edit mode.
        /// </summary>
        private void SetActiveAndEdit(IRecord record, FieldId fieldId)
        {
            if (record == null) return;
            var targetRootRecord = record.GetRootRecord(true);
            var viewRootRecord = _viewTable.GetViewRootRecord(targetRootRecord);
            if (viewRootRecord == null) return;
            var rootDataRecord = _dataGrid.GetRecordFromDataItem(viewRootRecord, false);
            if (rootDataRecord == null) return;

            DataRecord targetDataRecord = null;
            if (record.IsRoot()) {
                targetDataRecord = rootDataRecord;
            } else {
                // A child row is looked up only if the root grid row has children; the view record
                // is found inside the view root record first and then matched to a grid row.
                if (rootDataRecord.HasChildren) {
                    var viewRecord = viewRootRecord.FindViewRecord(record);
                    if (viewRecord != null) {
                        targetDataRecord = rootDataRecord.ChildRecords.GetDataRecordFromDataItem(viewRecord, true);
                    }
                }

                // When the child row cannot be found, the root row is activated instead and no
                // cell is edited.
                if (targetDataRecord == null) {
                    rootDataRecord.IsActive = true;
                    return;
                }

                // Parents of the child row are expanded so the row being activated is visible.
                targetDataRecord.ExpandToParent();
            }

            targetDataRecord.IsActive = true;
            // Fields are matched by id; if the layout has no such field the row stays active
            // without a cell entering edit mode.
            var uiField = DataGridFieldManager.FindField(targetDataRecord.FieldLayout.Fields, fieldId);
            if (uiField == null) return;
            var cell = targetDataRecord.Cells[uiField];

            DataGridHelper.SetEditMode(_dataGrid, cell);
        }

        #endregion

        #region public methods

        /// <summary>
        /// 現在のページの状態を返す。
        /// </summary>
        /// <returns>現在のページの状態。</returns>
        public TablePage GetTablePage()
        {
            // Null until the first ViewTable has been built.
            return _viewTable?.TablePage;
        }

        /// <summary>
        /// 1 ページのレコード数をセットする
        /// </summary>
        /// <param name="count">1 ページのレコード数。</param>
        public void SetRecordsInPage(int count)
        {
            // The page size cannot change while in editing mode.
            if (IsEditingMode) return;
            _viewTable?.SetRecordsInPage(count);
        }

        /// <summary>
        /// ページを変更する。
        /// </summary>
        /// <param name="page">変更後のページ番号。0 から始まる。</param>
        /// <returns>変更に成功したら true。</returns>
        public bool SetCurrentPage(int page)
        {
            // While records are reloading the request is queued and reported as successful;
            // otherwise leaving editing mode must succeed, which may prompt, and with no ViewTable
            // the call reports success.
            if (_pendingPageChanger.SetCurrentPage(page)) return true;

            if (!CanChangeEditingMode(false)) return false;
            return _viewTable?.SetCurrentPage(page) ?? true;
        }

        /// <summary>
        /// 編集対象のレコードを移動する。
        /// </summary>
        /// <param name="position">移動するレコードの位置。</param>
        public void JumpRecordTo(RecordPosition position)
        {
            // A jump is queued during a reload like a page change, and the selection is cleared
            // before the new record is activated.
            if (position == RecordPosition.None) return;

            if (_pendingPageChanger.JumpRecordTo(position)) return;
            if (!CanChangeEditingMode(false)) return;
            _dataGrid.SelectedItems.Records.Clear();

            Record record;
            switch (position) {
            case RecordPosition.First: {
                // Moves to page 0 and activates its first row that is not a special row such as
                // the add row.
                _viewTable.SetCurrentPage(0);
                record = _dataGrid.ViewableRecords
                    .FirstOrDefault(r => !r.IsSpecialRecord);
            }
                break;
            case RecordPosition.Last: {
                // int.MaxValue is passed instead of a page number computed from the page count.
                _viewTable.SetCurrentPage(int.MaxValue);
                record = _dataGrid.ViewableRecords
                    .LastOrDefault(r => !r.IsSpecialRecord);
            }
                break;
            case RecordPosition.Add: {
                _viewTable.SetCurrentPage(int.MaxValue);
                // Special rows are not skipped here, so the add row can be the target when it is
                // the last viewable row.
                record = _dataGrid.ViewableRecords.LastOrDefault();
            }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(position), position, null);
            }

            if (record != null) {
                record.IsActive = true;
                _dataGrid.BringRecordIntoView(record);
            }
        }

        /// <summary>
        /// 編集対象のレコードを移動する。
        /// </summary>
        /// <param name="toNext">true なら次、false なら前のレコードに移動する。</param>
        /// <param name="currentRecordId">現在編集対象のレコードID。</param>
        /// <returns>編集対象のレコードを指す接続行レコードID。移動に失敗したら null。</returns>
        public RecordId? MoveActiveRecord(bool toNext, RecordId currentRecordId)
        {
            if (!CanChangeEditingMode(false)) return null;

            // MovePage returns the target row's index within the page; null or a negative value
            // means no move, and then null is returned.
            var moveTo = _viewTable?.MovePage(toNext, currentRecordId);
            if (moveTo == null || moveTo < 0) return null;

            return SetActiveRecord(moveTo.Value);
        }

        public RecordId? MoveActiveRecordTo(int dataIndex)
        {
            if (!CanChangeEditingMode(false)) return null;

            var moveTo = _viewTable?.MovePageFromDataIndex(dataIndex);
            if (moveTo == null || moveTo < 0) return null;

            return SetActiveRecord(moveTo.Value);
        }

        /// <summary>
        /// Clears the selection, then activates, selects and scrolls to the row at this index
        /// within the page, and returns the record id of its view root, or null if the row has no
        /// view record.
        /// </summary>
        private RecordId? SetActiveRecord(int indexInPage)
        {
            var record = _dataGrid.Records[indexInPage];
            _dataGrid.SelectedItems.Records.Clear();
            record.IsActive = true;
            record.IsSelected = true;
            _dataGrid.BringRecordIntoView(record);
            var viewRecord = DataGridHelper.GetViewRecord(record);
            return viewRecord?.ViewRoot.RecordId;
        }

        /// <summary>
        /// テーブル定義や可視フィールドの変更を反映する。
        /// </summary>
        private void UpdateViewTable()
        {
            // Builds a new ViewTable and sets the columns from it before swapping it in; the old
            // table's page size is carried over and its handlers are detached, so only the current
            // table reports to the controller.
            var schemaSetting = new SchemaSetting(_table.Schema, true);
            var viewTable = new ViewTable(_uiGlobal, _table, schemaSetting,
                _dataGrid, _autoCommit, _helper.AggregateManager, _dataGridRefresher, _usageInfoManager,
                failingAction: ViewTableFailingAction);
            _helper.FieldManager.SetColumns(_dataGrid.FieldLayouts, viewTable);
            if (_viewTable != null) {
                viewTable.SetRecordsInPage(_viewTable.TablePage.RecordsInPage);

                _viewTable.DiscardChanges -= ViewTableDiscardChanges;
                _viewTable.EditStatusChanged -= ViewTableEditStatusChanged;
                _viewTable.RecordAdded -= ViewTableRecordAdded;
                _viewTable.Refreshed -= ViewTableRefreshed;
                _viewTable.RequestToUpdateRecords -= ViewTableRequestToUpdateRecords;
                _viewTable.ContextMenuCreated -= ViewTableContextMenuCreated;
                _viewTable.RecordCollectionChanged -= ViewTableRecordCollectionChanged;
            }

            _viewTable = viewTable;

            _viewTable.DiscardChanges += ViewTableDiscardChanges;
            _viewTable.EditStatusChanged += ViewTableEditStatusChanged;
            _viewTable.RecordAdded += ViewTableRecordAdded;
            _viewTable.Refreshed += ViewTableRefreshed;
            _viewTable.RequestToUpdateRecords += ViewTableRequestToUpdateRecords;
            _viewTable.ContextMenuCreated += ViewTableContextMenuCreated;
            _viewTable.RecordCollectionChanged += ViewTableRecordCollectionChanged;
            // The ViewTable calls back here after a full refresh so that the record counts in the
            // control box follow.
            _viewTable.RefreshAllAction = () => UpdateRecordCount();
            _viewTable.FailedAction = _failedAction;
            // Assigning the data source is what rebinds the grid to the new table.
            _dataGrid.DataSource = _viewTable;
            // Reapplies the controller's own default-expansion flag to the newly bound records.
            _recordExpansionController?.SetDefaultExpanded(_recordExpansionController?.IsDefaultExpanded ?? false);
        }

        public void UpdateViewRecordsAgain()
        {
            // Reruns the reload from the last recorded age, filtering on the calling thread.
            UpdateViewRecords(_lastAgeOnUpdateRecords, false);
        }

        private async Task UpdateViewRecords(long lastAge, bool async = true)
        {
            // Page changes requested during the reload are held back by this scope and run
            // afterwards by RunPendingJob.
            using (_pendingPageChanger.Begin())
                await UpdateViewRecordsInternal(lastAge, async);

            _pendingPageChanger.RunPendingJob(this);
        }

        private async Task UpdateViewRecordsInternal(long lastAge, bool async)
        {
            var stopwatch = new Stopwatch();

            IList<RecordId> validRecordIds;
            // With no visible-ids callback, the controller filters the table with the current
            // condition group.
            if (_getVisibleRecordIdsFunc == null) {
                using (_setFilterBlock.Guard()) {
                    FilterConditionGroup conditionGroup;
                    // The query is repeated while the filter changed during it; for example, if
                    // group B is set while the query for group A is awaited, the loop runs again
                    // with B and only B's ids are applied.
                    do {
                        var viewTable = _viewTable;
                        conditionGroup = _conditionGroup;
                        validRecordIds = async
                            ? await GetFilteredRecordIdsAsync(conditionGroup)
                            : GetFilteredRecordIds(conditionGroup);
                        // If the ViewTable was rebuilt or the controller disposed during the
                        // query, the result belongs to a stale table and the reload ends without
                        // applying it.
                        if (viewTable != _viewTable || _isDisposed) return;
                    } while (conditionGroup != _conditionGroup);
                }
            } else {
                validRecordIds = _getVisibleRecordIdsFunc();
            }

            _viewTable.UpdateRecords(validRecordIds, lastAge, _dataGrid);

            // Keeps the highest age seen, so a reload started with an older age does not move the
            // stored age back.
            if (_lastAgeOnUpdateRecords < lastAge)
                _lastAgeOnUpdateRecords = lastAge;

            // 非表示になったレコードの選択を解除する。
            foreach (var record in _dataGrid.SelectedItems.Records.OfType<DataRecord>().ToArray()) {
                // The selection is copied with ToArray before rows are deselected, since
                // deselecting changes the collection being iterated.
                if (record.IsFilteredOut == true) {
                    record.IsActive = false;
                    record.IsSelected = false;
                }
            }

            UpdateRecordCount();
        }

        /// <summary>
        /// Counts only top-level data rows in the selection; with updateSelectedCountOnly just that
        /// count is updated, otherwise the alive count and total are refreshed too.
        /// </summary>
        private void UpdateRecordCount(bool updateSelectedCountOnly = false)
        {
            using (Db.BeginAccessLock()) {
                var selectedCount = _dataGrid.SelectedItems.Records.OfType<Record>()
                    .Count(r => r.IsDataRecord && r.ParentRecord == null);

                if (updateSelectedCountOnly) {
                    Helper.ControlBox.SetSelectedCount(selectedCount);
                } else {
                    var aliveCount = _viewTable.GetAliveCount();
                    // The total is the table's full record count when the controller filters, and
                    // the alive count when a visible-ids callback supplies the records.
                    var recordsCount = _getVisibleRecordIdsFunc == null ? _table.GetRecordCount() : aliveCount;
                    Helper.ControlBox.SetRecordCount(aliveCount, recordsCount, selectedCount);
                }
            }
        }

        private IList<RecordId> GetFilteredRecordIds(FilterConditionGroup conditionGroup)
        {
            // Takes the access lock itself, so it works both on the caller's thread and on the
            // thread-pool thread used by the async variant.
            using (Db.BeginAccessLock()) {
                return _table.FilterRecords(conditionGroup);
            }
        }

        private Task<IList<RecordId>> GetFilteredRecordIdsAsync(FilterConditionGroup conditionGroup)
        {
            // Runs the filter on a thread-pool thread so the UI thread is free while it is
            // awaited.
            return Task.Run(() => GetFilteredRecordIds(conditionGroup));
        }

        /// <summary>
        /// The new group is stored before anything else, so a reload already running sees it in its
        /// loop; if editing mode cannot be left, the filter stays stored but is not applied until a
        /// later reload.
        /// </summary>
        public async void SetFilter(FilterConditionGroup conditionGroup, bool async)
        {
            if (Equals(_conditionGroup, conditionGroup)) return;
            _conditionGroup = conditionGroup;
            if (!_dataGridRefresher.SetEditingMode(false, true)) return;
            if (_setFilterBlock.IsRunning) return;

            using (Db.BeginAccessLock()) {
                await UpdateViewRecords(_lastAgeOnUpdateRecords, async);
            }
        }

        public void SetupVisual(RecordSelector recordSelector)
        {
            // The IconManager is created on first use and shared by every record selector added
            // afterwards.
            if (_iconManager == null) _iconManager = new IconManager(_dataGrid);
            _iconManager.AddIcon(recordSelector);
        }

        public SchemaSetting GetSchemaSetting()
        {
            return _viewTable.SchemaSetting;
        }

        public RecordId[] GetSelectedRecordIds()
        {
            // Returns the ids that DataGridHelper extracts from all selected rows.
            return DataGridHelper.GetFixedRecordIds(_dataGrid.SelectedItems.Records.OfType<Record>().ToArray());
        }

        public RecordId[] GetViewOrderedRecordIds()
        {
            // Returns an empty array when no ViewTable exists yet.
            return _viewTable?.GetViewOrderedRecordIds() ?? Array.Empty<RecordId>();
        }

        private bool IsInEditMode()
        {
            var activeCell = _dataGrid.ActiveCell;
            if (activeCell == null) return false;
            return activeCell.IsInEditMode;
        }

        /// <summary>
        /// Reacts only when a cell is in edit mode and the discarded record is the view root of the
        /// active row; then the grid edit is ended and its changes discarded.
        /// </summary>
        private void ViewTableDiscardChanges(object sender, RecordEventArgs args)
        {
            if (_isDisposed) return;
            // 編集対象が破棄されるときのハンドラ
            if (!IsInEditMode()) return;

            var record = _dataGrid.ActiveRecord;
            if (record == null) return;
            var viewRootRecord = GetViewRootRecord(record.UltimateParentRecord);
            if (viewRootRecord == null) return;
            if (args.Record == viewRootRecord) _dataGrid.EndEditModeAndDiscardChanges();
        }

        private void ViewTableEditStatusChanged(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            EditStatusChanged(this, e);
        }

        private void ViewTableRecordAdded(object sender, RecordEventArgs e)
        {
            if (_isDisposed) return;
            RecordAdded(this, e);
        }

        private void ViewTableRefreshed(object sender, RefreshEventArgs e)
        {
            if (_isDisposed) return;
            // When the event asks for it, any cell edit in progress is discarded before the
            // refreshed record's cells are redrawn.
            if (e.EndEditModeOfTarget) {
                if (_dataGrid.ActiveCell?.IsInEditMode == true)
                    _dataGrid.EndEditModeAndDiscardChanges();
            }

            var dataRecord = _dataGrid.GetRecordFromDataItem(e.ViewRecord, true);
            _dataGridRefresher.RefreshRecordWithDynamicFields(dataRecord, e.FieldIds);
        }

        /// <summary>
        /// Redraws the given fields of one row, optionally discarding an edit in progress on those
        /// cells; a field name that the layout does not contain throws ArgumentException, which is
        /// caught so the remaining fields are still refreshed.
        /// </summary>
        public static void RefreshCells(
            DataRecord dataRecord, FieldId[] fieldIds, bool endEditModeOfTarget)
        {
            if (dataRecord == null) return;
            foreach (var fieldId in fieldIds) {
                var fieldName = ViewBand.GetFieldName(fieldId);
                try {
                    var uiField = dataRecord.FieldLayout.Fields[fieldName];
                    if (endEditModeOfTarget) {
                        if (dataRecord.Cells[uiField].IsInEditMode)
                            dataRecord.DataPresenter.EndEditModeAndDiscardChanges();
                    }

                    dataRecord.RefreshCellValue(uiField);
                } catch (ArgumentException) {
                }
            }
        }

        /// <summary>
        /// The ViewTable asks for a reload; it is run under the access lock from the last recorded
        /// age.
        /// </summary>
        private async void ViewTableRequestToUpdateRecords(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            using (Db.BeginAccessLock()) {
                await UpdateViewRecords(_lastAgeOnUpdateRecords);
            }
        }

        private void ViewTableContextMenuCreated(object sender, ContextMenuCreatedEventArgs e)
        {
            var contextMenu = e.ContextMenu;
            // Cell menus are placed to the right of the active cell; without an active cell or its
            // presenter the handler returns and the menu is not opened.
            if (e.Type == ContextMenuCreatedEventArgs.ActionType.Cell) {
                if (_dataGrid.ActiveCell == null) {
                    return; // prevent ContextMenu from being displayed
                }
                var cellValuePresenter = CellValuePresenter.FromCell(_dataGrid.ActiveCell);
                if (cellValuePresenter == null) {
                    return; // prevent ContextMenu from being displayed
                }
                contextMenu.PlacementTarget = cellValuePresenter;
                contextMenu.Placement = PlacementMode.Right;
            }

            // Opening is deferred through the dispatcher rather than done inside the event.
            _dataGrid.Dispatcher.BeginInvoke((Action)(() => { contextMenu.IsOpen = true; }));
        }

        private void ViewTableRecordCollectionChanged(object sender, EventArgs e)
        {
            UpdateAllowAddNew();
            UpdateLastRecordScrollToTop();
            _recordExpansionController?.UpdateExpansion();
            RecordCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With paging on, the add row is offered only on the last page; the setting is written
        /// only when it differs from the current value.
        /// </summary>
        private void UpdateAllowAddNew()
        {
            if (!AllowAddRecord) return;
            var tablePage = GetTablePage();
            if (!tablePage.IsPagingEnabled) return;

            var bandId = _table.GetRootBandId();
            var fieldLayout = DataGridFieldManager.FindFieldLayout(_dataGrid.FieldLayouts, bandId);
            if (fieldLayout == null) return;
            if (fieldLayout.Settings.AllowAddNew != tablePage.IsLastPage)
                fieldLayout.Settings.AllowAddNew = tablePage.IsLastPage;
        }

        /// <summary>
        /// Letting the last record scroll to the top is allowed only in editing mode on the last
        /// page.
        /// </summary>
        private void UpdateLastRecordScrollToTop()
        {
            var tablePage = GetTablePage();
            var allowLastRecordScrollToTop = _dataGridRefresher.IsEditingMode && tablePage.IsLastPage;
            if (_dataGrid.ViewSettings.AllowLastRecordScrollToTop != allowLastRecordScrollToTop)
                _dataGrid.ViewSettings.AllowLastRecordScrollToTop = allowLastRecordScrollToTop;
        }

        private static bool IsCommiting(Cell cell)
        {
            if (cell == null) return false;
            DataRecord dataRecord = cell.Record;
            if (dataRecord == null) return false;
            var viewRootRecord = GetViewRootRecord(dataRecord.UltimateParentRecord);
            return viewRootRecord != null && viewRootRecord.EditStatus == EditStatus.Commiting;
        }

        private void DataGridCellChanged(object sender, CellChangedEventArgs args)
        {
            if (_isDisposed) return;
            // Changes made while the grid discards edits are ignored, and so are cells that
            // DataGridFieldManager marks as unchangeable.
            if (DataGridUtility.IsDiscardRunning(_dataGrid)) return;
            var cell = _dataGrid.ActiveCell;
            if (!DataGridFieldManager.CanChange(cell)) return;
            LogDetail.WriteLine("CellChanged: {0}", cell);
            // An error context marks the event handled so the grid rejects the change; otherwise
            // the helper processes it while the context is still open.
            using (var context = CellEditing(cell)) {
                if (context.IsError) {
                    args.SetHandled();
                    return;
                }

                _helper.ProcessCellChange(args.Editor, args.Cell);
            }
        }

        private void DataGridPreviewTextInput(object sender, TextCompositionEventArgs args)
        {
            if (_isDisposed) return;
            InTextInput = true;
            // InTextInput is reset by the Disposer on every exit path, including the early returns
            // below.
            using (new Disposer(() => InTextInput = false)) {
                var cell = _dataGrid.ActiveCell;
                if (!DataGridFieldManager.CanChange(cell)) return;
                if (!DataGridFieldManager.CanInputText(cell)) return;
                LogDetail.WriteLine("PreviewTextInput: {0}", cell);
                // Text input opens an edit context just as a cell change does, so denied input is
                // blocked before it reaches the cell.
                using (var context = CellEditing(cell)) {
                    if (context.IsError) {
                        args.SetHandled();
                    }
                }
            }
        }

        private void ControlBoxFirstButtonAction()
        {
            // Moves to page 0 if needed, which may prompt to leave editing mode; if that is
            // refused the button does nothing.
            if (GetTablePage().CurrentPage != 0) {
                if (!SetCurrentPage(0)) return;
            }

            DataPresenterCommands.RecordFirstOverall.Execute(null, _dataGrid);
        }

        private void ControlBoxLastButtonAction()
        {
            var tablePage = GetTablePage();
            if (!tablePage.IsLastPage) {
                // Moves to the last page first when not already there, and stops if the page
                // change is refused.
                if (!SetCurrentPage(tablePage.GetMaxPage()))
                    return;
            }

            DataPresenterCommands.RecordLastOverall.Execute(null, _dataGrid);
        }

        private void ControlBoxRecordAddedHandler(object sender, EventArgs e)
        {
            StartNewRecordAdding(null);
        }

        private void ControlBoxRecordDuplicatedHandler(object sender, EventArgs e)
        {
            // Duplication needs an active row; the edit in progress must end before the active
            // record's root is duplicated under the access lock.
            var viewRootRecord = GetViewRootRecord(_dataGrid.ActiveRecord?.UltimateParentRecord);
            if (viewRootRecord == null) {
                _uiGlobal.ShowMessage("複製するレコードをアクティブにして下さい。", null,
                    MessageBoxButton.OK, null);
                return;
            }

            if (!EndEditMode()) return;

            IRootRecord record;
            using (Db.BeginAccessLock()) {
                record = viewRootRecord.GetTargetRootRecord().Duplicate();
            }

            StartNewRecordAdding(record);
        }

        /// <summary>
        /// Adding happens on the add row, so the last page is shown first; the add row's first
        /// editable cell is put into edit mode, and contentRecord, when given, becomes the new
        /// record's initial content.
        /// </summary>
        private void StartNewRecordAdding(IRootRecord contentRecord)
        {
            var tablePage = GetTablePage();
            if (!tablePage.IsLastPage) {
                if (!SetCurrentPage(tablePage.GetMaxPage()))
                    return;
            }

            var dataRecord = _dataGrid.RecordManager.CurrentAddRecord;
            if (dataRecord == null) return;

            var cell = dataRecord.FindEditableCell();
            if (cell == null) {
                _uiGlobal.ShowMessage("編集可能なセルがありません。テーブル定義を見直して下さい。", null,
                    MessageBoxButton.OK, null);
                return;
            }

            var wasEditingMode = _dataGridRefresher.IsEditingMode;
            EditingModeOnIfAuto(false);

            // If edit mode cannot start, the editing mode is set back to what it was before this
            // method switched it.
            if (!DataGridHelper.SetEditMode(_dataGrid, cell)) {
                _dataGridRefresher.SetEditingMode(wasEditingMode, false);
                return;
            }

            // The context is opened only for its side effects, such as committing the add row, and
            // is disposed at once.
            using (CellEditing(cell, contentRecord)) {
            }

            // When the grid is scrolled, it is moved down a line and the cell is put back into
            // edit mode.
            if (_dataGrid.ScrollInfo.VerticalOffset > 0) {
                _dataGrid.ScrollInfo.LineDown();
                DataGridHelper.SetEditMode(_dataGrid, cell);
            }
        }

        private bool EditingModeOnIfAuto(bool setEditModeToActiveCell)
        {
            // Reports success without changing anything when automatic editing mode is off.
            return !_autoEditingModeOn || _dataGridRefresher.SetEditingMode(true, setEditModeToActiveCell);
        }

        private void DataGridRecordActivatedDirect(object sender, RecordActivatedEventArgs e)
        {
            if (_isDisposed) return;
            LogDetail.WriteLine("RecordActivated: {0}", e.Record);
            var record = e.Record.UltimateParentRecord;
            // Activating another row of the same root record is ignored, so commits happen only
            // when the root record changes.
            if (_oldRootRecord == record) return;
            var oldRecord = _oldRootRecord;
            _oldRootRecord = record;
            if (_autoCommit) {
                // With auto commit, the root record being left is committed; a null or unknown old
                // row gives no view root and nothing is committed.
                var viewRootRecord = GetViewRootRecord(oldRecord);
                viewRootRecord?.Commit();
            }

            if (ActiveRecordChanged != null) {
                var viewRootRecord = DataGridHelper.GetViewRootRecord(record);
                if (viewRootRecord != null)
                    ActiveRecordChanged(this, new RecordEventArgs(viewRootRecord));
            }
        }

        private static bool ChildRecordSortHelperCanHandle(DraggingTarget target)
        {
            return (target.Record as DataRecord)?.DataItem is ViewChildRecord;
        }

        private void ChildRecordSortHelperOrderChanging(
            object sender, SortHelperCancelEventArgs e)
        {
            // Reordering is refused without Change permission unless the root record is new, and
            // refused while the band is sorted ascending or descending; otherwise the root record
            // is edit-locked first.
            var viewRecord = (e.DraggingTarget.Record as DataRecord)?.DataItem as IViewRecord;
            var viewRootRecord = viewRecord?.ViewRoot;
            if (!viewRootRecord.IsNewRecord &&
                !DbPermissions.IsRecordEditable(EditPermissionType.Change, _table.Id)) {
                e.Cancel = true;
                _uiGlobal.ShowNotPermittedMessage("レコード変更");
                return;
            }

            if (viewRecord.ViewBand.IsSorted) {
                e.Cancel = true;
                _uiGlobal.ShowMessage("子行の並び替えを行うには昇順/降順の指定は解除して下さい。",
                    "子行の並び替え", MessageBoxButton.OK, null);
                return;
            }

            EditingModeOnIfAuto(false);
            var result = viewRootRecord.EditLock(() => true);
            // A failed lock cancels the drag, but an error message is shown only when the result
            // is an error rather than a cancel.
            if (!result.IsSuccess) {
                e.Cancel = true;
                if (result.IsError)
                    _uiGlobal.BeginShowError(result, "子行の並び替え");
            }
        }

        public bool DeleteSelectedRecords()
        {
            // Returns true when the helper deleted something; otherwise the user is asked to
            // select records and false is returned.
            if (_helper.DeleteSelectedRecords(false, false))
                return true;

            _uiGlobal.ShowMessage("削除対象のレコードを選択してください。", RecordDeletionCaption,
                MessageBoxButton.OK, null);
            return false;
        }

        private void DataGridRecordsDeleting(object sender, RecordsDeletingEventArgs e)
        {
            if (_isDisposed) return;
            // Rows with no view record are dropped; if none remain the deletion is cancelled.
            var records = DataGridHelper.GetViewRecords(e.Records);
            var count = records.Length;
            if (count == 0) {
                e.Cancel = true;
                return;
            }

            var uiRecord = e.Records.FirstOrDefault();
            // Permission and caption come from the first row only, using the same callbacks as the
            // record-selector popup.
            if (!_recordControlParam.CanDeleteRecord(uiRecord)) {
                e.Cancel = true;
                var caption = _recordControlParam.GetDeleteRecordCaption(uiRecord);
                _uiGlobal.ShowNotPermittedMessage(caption);
                return;
            }

            // The grid's own prompt is replaced by one with the row count; for example 3 rows puts
            // 3 in the message, and a single row omits the number.
            e.DisplayPromptMessage = false;
            var msg = "選択した" + (count == 1 ? "" : count.ToString()) + "行を削除しますか？";
            var confirmFunc = new Func<bool>(
                () => _uiGlobal.ShowMessage(msg, RecordDeletionCaption,
                          MessageBoxButton.YesNo, null) == MessageBoxResult.Yes);

            // Root rows are deleted through the ViewTable and the grid's own deletion is
            // cancelled; child rows are left for the grid to delete after their shared root record
            // is edit-locked with the confirmation.
            if (records[0] is ViewRootRecord) {
                e.Cancel = true;
                var viewRootRecords = records.Cast<ViewRootRecord>().ToArray();
                var result = _viewTable.DeleteRecords(viewRootRecords, confirmFunc);
                if (result.IsError) {
                    _uiGlobal.BeginShowError(result, RecordDeletionCaption);
                    return;
                }
            } else {
                EditingModeOnIfAuto(false);
                var result = DataGridHelper.GetCommonViewRootRecord(records).EditLock(confirmFunc);
                if (!result.IsSuccess) {
                    e.Cancel = true;
                    if (result.IsError)
                        _uiGlobal.BeginShowError(result, RecordDeletionCaption);
                }
            }
        }

        public void SelectAllRecords()
        {
            // Adds every viewable row to the selection, including any special rows the grid lists
            // as viewable.
            var records = _dataGrid.ViewableRecords.ToArray();
            _dataGrid.SelectedItems.Records.AddRange(records);
        }

        public void FixRecord(bool isFixed)
        {
            var fixTaskLabel = isFixed ? "固定" : "固定解除";
            // Records being added are refused because pinning works by record id.
            var records = _helper.GetSelectedRecords(false, false);

            if (records.Length == 0) {
                _uiGlobal.ShowMessage(fixTaskLabel + "したいレコードを選択して下さい。", "レコード" + fixTaskLabel,
                    MessageBoxButton.OK, null);
                return;
            }

            if (records.Any(r => r.IsNewRecord)) {
                _uiGlobal.ShowMessage("追加中のレコードは" + fixTaskLabel + "できません。", "レコード" + fixTaskLabel,
                    MessageBoxButton.OK, null);
                return;
            }
            
            foreach (var viewRootRecord in records) {
                // Pinning moves the grid row to the fixed top area, and releasing returns it to
                // the scrollable area; the id list tracks which records are pinned.
                var uiRecord = _dataGrid.GetRecordFromDataItem(viewRootRecord, false);
                var recordId = viewRootRecord.RecordId;
                if (isFixed) { // Fix the record
                    if (!_fixedRecordIdList.Contains(recordId)) {
                        uiRecord.FixedLocation = FixedRecordLocation.FixedToTop;
                        _fixedRecordIdList.Add(recordId);
                    }
                }
                else { // Release fixing of the record
                    if (_fixedRecordIdList.Contains(recordId)) {
                        uiRecord.FixedLocation = FixedRecordLocation.Scrollable;
                        _fixedRecordIdList.Remove(recordId);
                    }
                }
            }
        }

        private void DataGridSelectedItemsChanging(
            object sender, SelectedItemsChangingEventArgs e)
        {
            if (_isDisposed) return;
            var newRecords = e.NewSelection.Records;
            // A selection that mixes rows from different collections, such as a root row and a
            // child row, is cancelled; an empty selection is allowed.
            if (newRecords.Count == 0) return;

            var parent = newRecords[0].ParentCollection;
            if (newRecords.Cast<Record>().All(r => r.ParentCollection == parent)) return;

            e.Cancel = true;
        }

        private void DataGridSelectedItemsChanged(object sender, SelectedItemsChangedEventArgs e)
        {
            if (_isDisposed) return;
            // Only the selected count changes, so the totals are not recomputed.
            UpdateRecordCount(true);
        }

        private void DataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_isDisposed) return;
            if (!CanEdit) return;
            if (!(e.OriginalSource is DependencyObject source)) return;

            // ダブルクリックでカードを開く
            if (!_helper.IsLayoutEditing) {
                var recordSelector = source.GetRecordSelector();
                if (recordSelector != null) {
                    OpenCard(recordSelector);
                    return;
                }
            }

            var textBox = source.GetAncestorFromType<TextBox>(true);
            if (textBox != null) {
                // TextBoxの中でのダブルクリック
                // doubleClickで全選択中のマウスのクリック状態にあわせ、文字列を全選択できるように戻す
                var textBoxText = textBox.Text;
                var textLength = textBoxText?.Length ?? 0;
                // Acts only when the whole text is selected, and then clears the selection and
                // puts the caret at the end.
                if (textBox.SelectionLength == textLength) {
                    textBox.SelectionLength = 0;
                    textBox.CaretIndex = textLength;
                    e.Handled = true;
                }
                return;
            }

            var supportsSelectableText = source.GetAncestorFromType<ISupportsSelectableText>(true);
            if (supportsSelectableText != null) {
                var textLength = supportsSelectableText.TextLength;
                // Same handling as for a TextBox, for editors exposing ISupportsSelectableText.
                if (supportsSelectableText.SelectionLength == textLength) {
                    supportsSelectableText.SelectionLength = 0;
                    supportsSelectableText.SelectionStart = textLength;
                    e.Handled = true;
                }
                return;
            }
        }

        private void OpenCard(DependencyObject source)
        {
            var cardPresenter = source.GetDataRecordPresenter();
            var uiRecord = cardPresenter.GetDataRecord();
            if (uiRecord == null) return;
            // Only data rows and the add row open a card, and the root row's ViewRootRecord is
            // what is passed to the helper.
            if (!(uiRecord.UltimateParentRecord is DataRecord dataRecord)) return;
            if (!dataRecord.IsDataRecord && !dataRecord.IsAddRecord) return;
            var viewRootRecord = dataRecord.GetDataItem<ViewRootRecord>();
            _helper.InvokeOpenRecords(new[] {viewRootRecord});
        }

        private static bool IsInButton(object source)
        {
            if (!(source is DependencyObject dependencyObject)) return false;
            return Infragistics.Windows.Utilities.GetAncestorFromType(dependencyObject, typeof(ButtonBase), true) != null;
        }

        private bool CanChangeEditingMode(bool isEditingMode)
        {
            // Entering editing mode is always allowed; leaving it needs no action unless there is
            // data to commit.
            if (!isEditingMode) {
                if (HasDataToCommit()) {
                    // While the access lock is held, the user is only told to commit and the
                    // change is refused, with no choice offered.
                    if (Db.AccessLock.HasLocked()) {
                        _uiGlobal.ShowMessage("編集中のデータがあります。確定して下さい。", null,
                            MessageBoxButton.OK, null);
                        return false;
                    }

                    var result = _uiGlobal.ShowMessage(
                        "編集中のデータがあります。確定しますか？" + '\n' + "　はい → 確定" + '\n' + "　いいえ → 破棄" + '\n' + "　キャンセル → 何もしない",
                        "編集中データの確定", MessageBoxButton.YesNoCancel, null);
                    switch (result) {
                    case MessageBoxResult.Yes:
                        // Yes commits all records and waits behind a wait-cursor window; a failed
                        // or cancelled commit refuses the change, and only an error is reported to
                        // the ViewTable.
                        var task = CommitDataAsync();
                        var commitResult = OpenWaitCursorWindow(task);
                        if (!commitResult.IsSuccess) {
                            if (commitResult.IsError)
                                _viewTable.NotifyFailed(commitResult);
                            return false;
                        }

                        break;
                    case MessageBoxResult.No:
                        // No discards the cell edit, releases every lock and requests a reload
                        // when unlocking reports success.
                        DataGridHelper.EndEditMode(_dataGrid, true);
                        var task2 = _viewTable.UnlockAllAsync();
                        if (OpenWaitCursorWindow(task2)) {
                            _dataGridRefresher.RequestUpdateRecords();
                        }

                        break;
                    default:
                        return false;
                    }
                }
            }

            return true;
        }

        public async Task UnlockAllAsync()
        {
            // Discards the edit in the active cell before releasing the ViewTable's locks, and
            // requests a reload when unlocking reports success.
            DataGridHelper.EndEditMode(_dataGrid, true);
            if (await _viewTable.UnlockAllAsync()) {
                _dataGridRefresher.RequestUpdateRecords();
            }
        }

        private T OpenWaitCursorWindow<T>(Task<T> task)
        {
            // Shows a wait-cursor window owned by the grid's window and returns the task's result
            // through it.
            return new WaitCursorWindow(_dataGrid.FindWindow()).Open(task);
        }

        private void DataGridRefresherEditingModeChanged(object sender, EventArgs e)
        {
            UpdateLastRecordScrollToTop();

            // Entering editing mode only notifies the usage-info manager under the access lock;
            // the reload below runs only when editing mode ends.
            if (!_dataGridRefresher.IsEditingMode) {
                _usageInfoManager?.EndEditingMode();
            } else {
                using (Db.BeginAccessLock()) {
                    _usageInfoManager?.BeginEditingMode();
                }

                return;
            }

            // On leaving editing mode, records are reloaded if the refresher asks for it or if
            // untouched add rows were removed, using the refresher's reset change info.
            var shouldUpdateRecords = _dataGridRefresher.ShouldUpdateRecords();
            if (_viewTable?.RemoveNoEditAddingRecords() == true)
                shouldUpdateRecords = true;
            UpdateUiInternal(_dataGridRefresher.GetResetInfo(), shouldUpdateRecords);
        }

        /// <summary>
        /// Opens the edit context for a cell: manual-input rules are checked, the root record is
        /// locked for editing, editing mode is switched on, the add row is committed, and finally
        /// the context is attached to the view root record.
        /// </summary>
        private EditingContext CellEditing(Cell cell, IRootRecord contentRecord = null)
        {
            var dataRecord = cell.Record;
            var viewRootRecord = GetViewRootRecord(dataRecord.UltimateParentRecord);

            var field = DataGridFieldManager.GetDbField(cell.Field, true);
            var inputResult = CheckManualInput(field, viewRootRecord, DbPermissions);
            if (inputResult.IsError) {
                var ret = inputResult.EditingResult;
                // Recovery is deferred through the dispatcher and guarded by the cell-change
                // block, so restarting edit mode does not re-enter the cell handlers.
                _uiGlobal.Dispatcher.BeginInvoke((Action)(() => {
                    using (_cellChangedBlock.Guard()) {
                        _dataGrid.EndEditModeAndDiscardChanges();
                        DataPresenterCommands.StartEditMode.Execute(null, _dataGrid);
                        _uiGlobal.ShowError(ret, "「" + field.Name + "」フィールド");
                    }
                }));
                return inputResult;
            }

            var context = _viewTable.StartEdit(viewRootRecord);
            if (context.IsError) {
                var ret = context.EditingResult;
                _uiGlobal.Dispatcher.BeginInvoke((Action)(() => {
                    using (_cellChangedBlock.Guard()) {
                        // If the root record is already editing it is reset; otherwise the grid
                        // edit is discarded and edit mode restarted.
                        if (viewRootRecord?.IsEditing == true) {
                            viewRootRecord.ResetEditing();
                        } else {
                            _dataGrid.EndEditModeAndDiscardChanges();
                            DataPresenterCommands.StartEditMode.Execute(null, _dataGrid);
                        }

                        _uiGlobal.ShowError(ret, "「" + _table.Name + "」テーブル");
                    }
                }));
                return context;
            }

            EditingModeOnIfAuto(false);
            // On the add row, an optional content record is set as the next initial content before
            // the grid commits the add row into the ViewTable.
            if (dataRecord.IsAddRecord) {
                if (contentRecord != null)
                    _viewTable.SetNextInitialContentRecord(contentRecord);
                dataRecord.RecordManager.CommitAddRecord();
            }

            // 以降の、ViewRootRecordが必要な処理はレコードが生きているかチェックすること

            if (!context.HasTask) {
                return context;
            }

            // Continues only for a visible root record with an empty record id; other cases return
            // the context without attaching it.
            if (viewRootRecord == null) {
                // ViewRootRecord が Uninitialized の状態で
                // 必ずしも一時接続行レコード（仮想レコード）ではない親なしの接続行レコードを編集する場合、
                // 該当する ViewRootRecord が取得できないためここで再取得する。
                // （ViewRootRecord の UltimateParentRecord が存在しえて ViewRootRecord の RecordId が空のはず）
                viewRootRecord = GetViewRootRecord(dataRecord.UltimateParentRecord);
                if (viewRootRecord == null || viewRootRecord.IsHidden || !viewRootRecord.RecordId.IsEmpty) {
                    return context;
                }
            }

            // Attaches the open context to the root record.
            context.Update(viewRootRecord);
            return context;
        }

        /// <summary>
        /// NotAllowWhenAdd rejects new records and also a missing root record (IsNewRecord != false covers
        /// null); NotAllowWhenUpdate rejects only existing records, so a null root record passes. The
        /// per-field permission is checked after the input type.
        /// </summary>
        public static EditingContext CheckManualInput(IField dbField, ViewRootRecord viewRootRecord,
            DbPermissionsHolder dbPermissions)
        {
            switch (dbField.AllowManualInput) {
            case ManualInputAllowingType.NotAllowWhenAdd:
                if (viewRootRecord?.IsNewRecord != false)
                    return EditingContext.NotAllowManualInput();
                break;
            case ManualInputAllowingType.NotAllowWhenUpdate:
                if (viewRootRecord?.IsNewRecord == false)
                    return EditingContext.NotAllowManualInput();
                break;
            case ManualInputAllowingType.NotAllow:
                return EditingContext.NotAllowManualInput();
            case ManualInputAllowingType.Allow:
                break;
            default:
                // Any other value of the input-allowing type throws.
                throw new ArgumentOutOfRangeException();
            }

            // The per-table, per-field permission is checked after the input type allows input.
            if (!dbPermissions.AllowManualInput(dbField.GetTable().Id, dbField.Id)) {
                return EditingContext.NotPermitted();
            }

            return EditingContext.Create();
        }

        private static ViewRootRecord GetViewRootRecord(Record ultimateParentRecord)
        {
            return DataGridHelper.GetViewRootRecord(ultimateParentRecord);
        }

        private static IField GetDbField(Field uiField)
        {
            return DataGridFieldManager.GetDbField(uiField, true);
        }

        private void DataGridEditModeStarting(
            object sender, EditModeStartingEventArgs e)
        {
            if (_isDisposed) return;
            if (!CanEdit) {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Starting a cell edit hands the editor, field and a button context for the row's root
        /// record to the helper.
        /// </summary>
        private void DataGridEditModeStarted(
            object sender, EditModeStartedEventArgs e)
        {
            if (_isDisposed) return;
            var cell = e.Cell;
            var field = GetDbField(cell.Field);
            var buttonContext = new CellButtonContext(GetViewRootRecord(cell.Record.UltimateParentRecord));
            _helper.StartCellEdit(e.Editor, cell, field, _viewTable, buttonContext);
        }

        private void DataGridCellDeactivating(
            object sender, CellDeactivatingEventArgs e)
        {
            if (_isDisposed) return;
            var field = GetDbField(e.Cell.Field);
            // If the helper cannot end the edit, deactivation is cancelled and the cell stays
            // active.
            if (!_helper.EndCellEdit(field)) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 編集中のデータがあるかどうかを返す。
        /// </summary>
        public bool HasDataToCommit()
        {
            // Data counts as pending if either the cell editor helper or the ViewTable holds
            // uncommitted changes.
            return _helper.HasDataToCommit() || _viewTable.HasDataToCommit();
        }

        /// <summary>
        /// 編集中のデータを確定する。
        /// </summary>
        public async Task<EditingResult> CommitDataAsync()
        {
            // The edit in the active cell must end first; if that fails the commit returns a
            // cancel result.
            if (!EndEditMode())
                return EditingResult.Cancel();

            return await _viewTable.CommitAllRecordsAsync();
        }

        public void LostEditLock()
        {
            _viewTable.ProcessLostLock();
        }

        /// <summary>
        /// Returns true when there is no active cell; otherwise the helper ends the edit and
        /// decides, keeping or discarding it as asked.
        /// </summary>
        public bool EndEditMode(bool discard = false)
        {
            var cell = _dataGrid.ActiveCell;
            if (cell == null)
                return true;

            var field = GetDbField(cell.Field);
            return _helper.EndCellEdit(field, discard);
        }

        public async Task CreateTransactionAsync(ITransaction transaction, CommitHelper commitHelper)
        {
            await _viewTable.CreateTransactionAsync(transaction, commitHelper);
        }

        public void Refresh()
        {
            _viewTable.Refresh(false);
        }

        public void Dispose()
        {
            // The flag is set first so handlers fired later return early, then the ViewTable's
            // locks are released.
            _isDisposed = true;
            _viewTable.UnlockAllAsync();
        }
        #endregion
    }
}
