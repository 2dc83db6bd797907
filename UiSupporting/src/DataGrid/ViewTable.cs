/*
 * Acts as the view-side table behind an Infragistics data grid. It keeps the ordered ids of the
 * committed rows on show, a cache of ViewRootRecord wrappers, the rows being added, rows kept only
 * as hidden filler, and ids whose deletion is locked but not yet final. It hands these to a
 * TablePage, which pages them; the list overrides read through it. StartEdit and DeleteRecords
 * take edit locks. Deletes either commit at once (auto-commit) or wait under their lock number
 * until CommitAllRecordsAsync or CreateTransactionAsync runs. Each change reaches the grid as a
 * CollectionChanged event (mostly Reset), after which aggregates are recomputed; most reads of
 * table data run inside Db.BeginAccessLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.EditLock;
using DataStructure.Permissions;
using DataStructure.Settings;
using DataStructure.Sorting;
using DataStructure.Util;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;

// ReSharper disable once CheckNamespace
namespace UiSupporting.DataGrid {

    /// <summary>
    /// View層から見たテーブル
    /// </summary>
    public class ViewTable : AbstractList<ViewRootRecord>, IViewTable, ITablePageSupporter, INotifyCollectionChanged, INotifyPropertyChanged {
        private static readonly Logger Log = Logger.Get("ViewTable");

        private const bool TimeLog = true;

        /// <summary>
        /// Least number of rows UpdateRecords aims to keep when it gets a filtered grid. Cached
        /// records missing from the new list fill the gap as hidden rows. With 150 ids on show, up
        /// to 50 such records stay; with 200 or more, none stay for this reason.
        /// </summary>
        private const int StoredViewRecordsMin = 200; // 200 is experimental

        /// <summary>
        /// Set once in the constructor; the private setter keeps callers from replacing it.
        /// </summary>
        internal PriorityWaiter EditStatusWaiter { get; private set; }

        private readonly UiGlobal _uiGlobal;
        private readonly ITable _table;
        private readonly SchemaSetting _schemaSetting;
        private readonly ViewBand _rootViewBand;
        /// <summary>
        /// Holds actions registered through AddAgeAction, each keyed by a database age; AgeUpdated
        /// passes the database on to it.
        /// </summary>
        private readonly AgeExecutor _ageExecutor;

        private readonly DataPresenterBase _dataPresenter;

        /// <summary>
        /// One ViewBand per band id of the schema, filled in the constructor by UpdateViewBandDic.
        /// </summary>
        private readonly Dictionary<BandId, ViewBand> _viewBandDic = new Dictionary<BandId, ViewBand>();

        /// <summary>
        /// Committed record ids on show, in display order, never holding ids from _deletingIdSet.
        /// TablePage received this same instance, so it is only ever changed in place
        /// (Clear/AddRange/RemoveAll) and never reassigned.
        /// </summary>
        private readonly List<RecordId> _recordIdList = new List<RecordId>();
        /// <summary>
        /// Ids of cached records kept by UpdateRecords even though they are not in the current id
        /// list. TablePage shares this instance too; _hiddenRecordIdSet mirrors it for lookups.
        /// </summary>
        private readonly List<RecordId> _hiddenRecordIdList = new List<RecordId>();
        /// <summary>
        /// Rows being added, including new rows without an id yet; shared with TablePage, which
        /// pages them after the committed ids.
        /// </summary>
        private readonly AddingRecordPack _addingRecordPack = new AddingRecordPack();

        /// <summary>
        /// Ids whose delete lock is held and whose removal is not final. UpdateRecords filters them
        /// out so the rows do not come back before the delete is settled, and GetAliveCount still
        /// counts them.
        /// </summary>
        private readonly HashSet<RecordId> _deletingIdSet = new HashSet<RecordId>();
        /// <summary>
        /// Delete lock number to the ids deleted under it, used when not auto-committing. An entry
        /// leaves on commit (CreateTransactionAsync), on UnlockAllAsync, or in ProcessLostLock once
        /// the lock no longer exists.
        /// </summary>
        private readonly Dictionary<EditLockNo, RecordId[]> _commitPendingDeleteIdDic = new Dictionary<EditLockNo, RecordId[]>();

        /// <summary>
        /// When true, DeleteRecords asks for confirmation and commits the delete straight away
        /// instead of parking it in _commitPendingDeleteIdDic.
        /// </summary>
        private readonly bool _autoCommit;

        private readonly AggregateManager _aggregateManager;
        private readonly DataGridRefresher _dataGridRefresher;

        private readonly DataGridUsageInfoManager _usageInfoManager;

        private readonly Action<EditingResult> _failingAction;

        /// <summary>
        /// Per-record cell editing state, created on demand by GetEditingRecordCellState and
        /// removed by ClearEditingRecordCellState.
        /// </summary>
        private readonly Dictionary<ViewRootRecord, EditingRecordCellState> _editingRecordCellStateDic = new Dictionary<ViewRootRecord, EditingRecordCellState>();

        private readonly TablePage _tablePage;

        /// <summary>
        /// One-shot content for the next added row; GetNextInitialContentRecord hands it out once
        /// and clears it.
        /// </summary>
        private IRootRecord _nextInitialContentRecord = null;

        public SchemaSetting SchemaSetting => _schemaSetting;

        // 非公開プロパティ

        internal Action RefreshAllAction { get; set; }

        /// <summary>
        /// Cache of wrappers by record id. GetViewRootRecord adds to it on demand, and
        /// UpdateRecords rebuilds it with only the records still needed. Loops over it take a
        /// ToArray snapshot, so the loop is unaffected if entries change while it runs.
        /// </summary>
        private Dictionary<RecordId, ViewRootRecord> _viewRecordDic = new Dictionary<RecordId, ViewRootRecord>();
        /// <summary>
        /// Set copy of _hiddenRecordIdList, rebuilt together with it, so IsHiddenRecord is a hash
        /// lookup.
        /// </summary>
        private HashSet<RecordId> _hiddenRecordIdSet = new HashSet<RecordId>();

        // ----------------------------------------------------------------------
        // 公開プロパティ

        public bool? AllMembersAreChecked {
            // Tri-state value for a check-all box: true or false when every row agrees, null when
            // they are mixed.
            get { return IsAllMembersAreChecked(); }
            // A null set (the indeterminate click of a three-state box) changes nothing. True or
            // false is applied to visible and adding rows, then PropertyChanged and
            // RecordCheckChanged are raised.
            set {
                if (value == null) {
                    return;
                }
                bool isChecked = (bool)value;
                SetAllChecked(isChecked, true);
                NotifyRecordCheckChanged();
            }
        }

        public ITable Table { get { return _table; } }

        public UiGlobal UiGlobal => _uiGlobal;

        public IDatabase Db { get { return _table.Db; } }

        private DbPermissionsHolder DbPermissions { get { return _uiGlobal.DbPermissions; } }

        public ViewBand RootViewBand { get { return _rootViewBand; } }

        /// <summary>
        /// False when no refresher was supplied.
        /// </summary>
        public bool IsEditingMode { get { return _dataGridRefresher?.IsEditingMode ?? false; } }

        public bool HasHiddenRecord { get { return _hiddenRecordIdList.Count > 0; } }

        public TablePage TablePage => _tablePage;

        public bool IsViewMode { get; }

        /// <summary>
        /// A new page size changes what every page holds, so the whole grid is reset.
        /// </summary>
        public void SetRecordsInPage(int count) {
            _tablePage.SetRecordsInPage(count);
            RefreshAll();
        }

        /// <summary>
        /// Resets the grid only when TablePage reports the page actually changed; the result is
        /// true either way.
        /// </summary>
        public bool SetCurrentPage(int page) {
            if (_tablePage.SetCurrentPage(page)) {
                RefreshAll();
            }
            return true;
        }

        /// <summary>
        /// Finds the data index of the next or previous committed record next to currentRecordId
        /// and moves to the page holding it. Returns -1 when there is no such record, otherwise the
        /// new page index. The grid reset runs after the access lock is released.
        /// </summary>
        public int MovePage(bool toNext, RecordId currentRecordId) {
            bool dataChanged;
            int pageIndex;
            using (Db.BeginAccessLock()) {
                int dataIndex = _tablePage.GetNextDataIndexOfCommittedRecord(toNext, currentRecordId);
                if (dataIndex < 0) {
                    return -1;
                }
                dataChanged = _tablePage.SetCurrentPageFromDataIndex(dataIndex);
                pageIndex = _tablePage.GetPageIndex(dataIndex);
            }
            if (dataChanged) {
                RefreshAll();
            }
            return pageIndex;
        }

        /// <summary>
        /// Same as MovePage but for a known data index; a negative index gives -1 and nothing
        /// changes.
        /// </summary>
        public int MovePageFromDataIndex(int dataIndex) {
            if (dataIndex < 0) {
                return -1;
            }
            bool dataChanged = _tablePage.SetCurrentPageFromDataIndex(dataIndex);
            int pageIndex = _tablePage.GetPageIndex(dataIndex);
            if (dataChanged) {
                RefreshAll();
            }
            return pageIndex;
        }

        /// <summary>
        /// A change in row order needs a full Reset. Otherwise the refresher updates cells in
        /// place, and since no Reset runs, aggregates are recomputed here.
        /// </summary>
        public void Refresh(bool isRecordOrderChanged, bool forceAllCells = false) {
            if (isRecordOrderChanged || _dataGridRefresher == null) {
                RefreshAll();
            } else {
                _dataGridRefresher.Refresh(forceAllCells);
                RunAggregate();
            }
        }

        /// <summary>
        /// Raises a full Reset, then runs the optional hook set by the owner.
        /// </summary>
        public void RefreshAll() {
            NotifyCollectionChanged();
            RefreshAllAction?.Invoke();
        }

        /// <summary>
        /// For each cached root changed since lastAge, rebuilds its children. A Replace is sent
        /// only when ResetChildren reports a change, so untouched rows are not rebound.
        /// </summary>
        internal void RefreshChildren(long lastAge) {
            foreach (ViewRootRecord viewRootRecord in _viewRecordDic.Values.ToArray()) {
                if (viewRootRecord.IsChangedFrom(lastAge)) {
                    if (viewRootRecord.ResetChildren(lastAge)) {
                        NotifyRecordChanged(viewRootRecord);
                    }
                }
            }
        }

        // ----------------------------------------------------------------------
        // 通知

        public event NotifyCollectionChangedEventHandler CollectionChanged = delegate {};
        public event EventHandler<RecordEventArgs> DiscardChanges = delegate {};
        public event EventHandler RecordCheckChanged = delegate {};
        public event EventHandler RecordCollectionChanged;
        public event EventHandler EditStatusChanged = delegate {};
        public event EventHandler<RecordEventArgs> RecordAdded = delegate {};
        public event EventHandler<RefreshEventArgs> Refreshed = delegate {};
        public event EventHandler RequestToUpdateRecords = delegate {};
        public event EventHandler<ContextMenuCreatedEventArgs> ContextMenuCreated = delegate {};
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Old and new items are the same object, so the grid rebinds just that row, and it does so
        /// synchronously before this returns.
        /// </summary>
        internal void NotifyRecordChanged(IViewRecord record) {
            // Replaceで chInvokeに投げて非同期に請け負ってもらうと編集モードを解除し損ねる
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, record, record));
        }

        /// <summary>
        /// A null bandId means everything: the refresher is reset, the root list is reset and every
        /// child table is notified. The root band id resets only the root list; any other id
        /// notifies only child tables. Left at long.MaxValue, lastAge can never be below a record
        /// age, so the stale-value check below never fires.
        /// </summary>
        private void NotifyCollectionChanged(BandId? bandId = null, long lastAge = long.MaxValue) {
            if (bandId == null) {
                _dataGridRefresher?.Reset();
            }

            // Taken before the Reset so it can be compared with the active cell afterwards.
            Cell oldActiveCell = GetActiveCell();
            bool doEvent = false;

            if (bandId == null || bandId == _rootViewBand.Band.Id) {
                // Setting the same page again rebuilds its contents from the id lists before the
                // grid is told to reload.
                _tablePage.SetCurrentPage(_tablePage.CurrentPage); // ページ内容を更新する
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                doEvent = true;
            }

            // 子テーブルの更新
            if (bandId == null || bandId != _rootViewBand.Band.Id) {
                foreach (ViewRootRecord viewRootRecord in _viewRecordDic.Values.ToArray()) {
                    viewRootRecord.NotifyChildTablesCollectionChanged(bandId);
                }
            }

            // If the Reset moved the active cell, the old cell's edit is ended explicitly.
            Cell activeCell = GetActiveCell();
            if (oldActiveCell != null) {
                // XamDataGridの対象セルが変わると編集モードから抜けてしまうので、それを回避
                if (oldActiveCell != activeCell && oldActiveCell.IsInEditMode) {
                    oldActiveCell.EndEditMode();
                }
            }
            // The active cell is still editing, but another client changed the record. Example:
            // lastAge 10 and record age 12 raise Refreshed for that field with endEditMode true,
            // so the stale editor value is dropped. Rows this table is editing itself are skipped.
            if (activeCell?.IsInEditMode == true) {
                var viewRecord = activeCell.Record?.DataItem as IViewRecord;
                var root = viewRecord?.ViewRoot;
                if (root != null && !root.IsEditing) {
                    IRootRecord dbRecord = root.Record.GetRootRecord(true);
                    if (lastAge < dbRecord.Age) {
                        IField dbField = DataGridFieldManager.GetDbField(activeCell.Field, true);
                        NotifyRefreshed(viewRecord, new FieldId[] { dbField.Id }, true);
                    }
                }
            }
            // Aggregates follow every notification; RecordCollectionChanged is raised only when
            // the root list was reset.
            RunAggregate();
            if (doEvent) {
                RecordCollectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs only when the manager has at least one aggregate item; records are collected and
        /// aggregated under the database access lock.
        /// </summary>
        internal void RunAggregate() {
            if (_aggregateManager?.HasAggregateItem == true) {
                using (Db.BeginAccessLock()) {
                    IList<IRootRecord> targetRecords = GetTargetRecords();
                    _aggregateManager.RunAggregate(_table, targetRecords);
                }
            }
        }

        /// <summary>
        /// Covers the whole id list, not just the current page, plus the adding rows. Hidden rows
        /// are not included. Cached ids use their wrapper's target record; other ids are read from
        /// the table and skipped when deleted.
        /// </summary>
        private IList<IRootRecord> GetTargetRecords() {
            var list = new List<IRootRecord>();
            // グリッドに表示されているレコード
            foreach (RecordId recordId in _recordIdList) {
                if (_viewRecordDic.TryGetValue(recordId, out ViewRootRecord viewRootRecord)) {
                    list.Add(viewRootRecord.GetTargetRootRecord());
                } else {
                    IRootRecord rootRecord = _table.GetRecord(recordId);
                    if (!rootRecord.IsDeleted) {
                        list.Add(rootRecord);
                    }
                }
            }
            // 追加行
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                list.Add(viewRootRecord.GetTargetRootRecord());
            }
            return list;
        }

        private Cell GetActiveCell() {
            return _dataPresenter?.ActiveCell;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// PropertyChanged keeps a check-all binding in step before listeners of RecordCheckChanged
        /// run.
        /// </summary>
        internal void NotifyRecordCheckChanged() {
            OnPropertyChanged(nameof(AllMembersAreChecked));
            RecordCheckChanged(this, EventArgs.Empty);
        }

        internal void NotifyEditStatusChanged() {
            EditStatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// endEditModeOfTarget tells handlers whether to end edit mode on the target's cells.
        /// </summary>
        internal void NotifyRefreshed(IViewRecord viewRecord, FieldId[] fieldIds, bool endEditModeOfTarget = false) {
            Refreshed(this, new RefreshEventArgs(viewRecord, fieldIds, endEditModeOfTarget));
        }

        internal void NotifyContextMenuCreated(ContextMenu menu, ContextMenuCreatedEventArgs.ActionType type) {
            ContextMenuCreated(this, new ContextMenuCreatedEventArgs(menu, type));
        }

        // ----------------------------------------------------------------------
        // 初期化

        public ViewTable(UiGlobal uiGlobal, ITable table, SchemaSetting setting, DataPresenterBase dataPresenter = null, bool autoCommit = false,
                AggregateManager aggregateManager = null, DataGridRefresher refresher = null, DataGridUsageInfoManager usageInfoManager = null, 
                bool isViewMode = false, Action<EditingResult> failingAction = null) {
            // Every argument after setting is optional and may be null; the members that use them
            // check for null.
            _uiGlobal = uiGlobal;
            _table = table;
            _schemaSetting = setting;
            _ageExecutor = new AgeExecutor(table.Db);

            _dataPresenter = dataPresenter;
            _autoCommit = autoCommit;
            _aggregateManager = aggregateManager;
            _dataGridRefresher = refresher;

            _usageInfoManager = usageInfoManager;

            _failingAction = failingAction;
            // TablePage gets the same list instances and GetViewRootRecord as its wrapper factory,
            // so it sees every later change without being told.
            _tablePage = new TablePage(table, _recordIdList, _addingRecordPack, _hiddenRecordIdList, GetViewRootRecord);
            IsViewMode = isViewMode;

            EditStatusWaiter = new PriorityWaiter();
            // Reading the schema needs the access lock, and _rootViewBand can only be looked up
            // once the dictionary is filled.
            using (Db.BeginAccessLock()) {
                UpdateViewBandDic(_viewBandDic, table, setting);
                _rootViewBand = GetViewBand(table.GetRootBandId());
            }
        }

        /// <summary>
        /// Returns null for a band id that is not in the schema read at construction.
        /// </summary>
        public ViewBand GetViewBand(BandId bandId) {
            _viewBandDic.TryGetValue(bandId, out ViewBand viewBand);
            return viewBand;
        }

        /// <summary>
        /// Creates ViewBands only for missing ids but applies the band setting's field list to
        /// every band, new or existing.
        /// </summary>
        private void UpdateViewBandDic(Dictionary<BandId, ViewBand> viewBandDic, ITable table, SchemaSetting setting) {
            ISchema schema = table.Schema;
            foreach (BandId bandId in schema.GetAllBandIds()) {
                if (!viewBandDic.TryGetValue(bandId, out ViewBand viewBand)) {
                    viewBand = new ViewBand(schema.GetBand(bandId), this);
                    viewBandDic[bandId] = viewBand;
                }
                BandSetting bandSetting = setting.GetBandSetting(bandId);
                viewBand.SetFieldIdList(bandSetting);
            }
        }

        /// <summary>
        /// Bands are searched in dictionary order and the first match wins. Returns -1 with a null
        /// band when no band holds the field.
        /// </summary>
        public int FindUiFieldIndex(FieldId fieldId, out ViewBand retViewBand) {
            foreach (ViewBand viewBand in _viewBandDic.Values) {
                int index = viewBand.FindUiFieldIndex(fieldId);
                if (index >= 0) {
                    retViewBand = viewBand;
                    return index;
                }
            }
            retViewBand = null;
            return -1;
        }

        // ----------------------------------------------------------------------
        // 全ロスト

        public void ProcessLostLock() {
            // After edit locks are lost, every cached and adding row handles the loss itself. Then
            // each pending delete whose lock no longer exists in the database leaves
            // _deletingIdSet and its rows are restored.
            foreach (ViewRootRecord viewRootRecord in _viewRecordDic.Values.ToArray()) {
                viewRootRecord.ProcessLostLock();
            }
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                viewRootRecord.ProcessLostLock();
            }
            var restoreIdList = new List<RecordId>();
            // Snapshot, because entries are removed inside the loop.
            foreach (var pair in _commitPendingDeleteIdDic.ToArray()) {
                EditLockNo lockNo = pair.Key;
                if (!Db.EditLockExists(lockNo)) {
                    RecordId[] recordIds = pair.Value;
                    restoreIdList.AddRange(recordIds);
                    Array.ForEach(recordIds, id => _deletingIdSet.Remove(id));
                    _commitPendingDeleteIdDic.Remove(lockNo);
                }
            }
            if (restoreIdList.Count > 0) {
                RestoreDeletingRecords(restoreIdList);
            }
        }

        /// <summary>
        /// Uncached visible ids count as unchecked. Example: true, true, false gives null. With no
        /// rows at all the result is false.
        /// </summary>
        private bool? IsAllMembersAreChecked() {
            bool? oldValue = null;
            foreach (RecordId recordId in _recordIdList) {
                bool isChecked = false;
                if (_viewRecordDic.TryGetValue(recordId, out ViewRootRecord rootRecord)) {
                    isChecked = rootRecord.IsChecked;
                }
                if (oldValue == null) {
                    oldValue = isChecked;
                } else if (oldValue != isChecked) {
                    return null; // 異なる値が含まれている場合、null（ビジー）
                }
            }
            foreach (ViewRootRecord rootRecord in _addingRecordPack.GetRecords()) {
                bool isChecked = rootRecord.IsChecked;
                if (oldValue == null) {
                    oldValue = isChecked;
                } else if (oldValue != isChecked) {
                    return null; // 異なる値が含まれている場合、null（ビジー）
                }
            }
            return oldValue ?? false;
        }

        // 表示中のレコードすべてのチェック状態を更新する
        private void SetAllChecked(bool isChecked, bool visibleOnly) {
            // Checking fetches each visible id through GetViewRootRecord, which creates wrappers
            // for uncached ids so they can hold the flag. Unchecking touches only cached ones,
            // since uncached rows are already unchecked.
            if (isChecked) {
                if (visibleOnly) {
                    foreach (RecordId recordId in _recordIdList) {
                        ViewRootRecord viewRootRecord = GetViewRootRecord(recordId);
                        viewRootRecord.SetIsChecked(true);
                    }
                } else {
                    // Checking every cached record, visible or not, is not handled and throws.
                    throw new ArgumentException("未対応");
                }
            } else {
                if (visibleOnly) {
                    foreach (RecordId recordId in _recordIdList) {
                        ViewRootRecord viewRootRecord;
                        if (_viewRecordDic.TryGetValue(recordId, out viewRootRecord)) {
                            viewRootRecord.SetIsChecked(false);
                        }
                    }
                } else {
                    foreach (ViewRootRecord viewRootRecord in _viewRecordDic.Values) {
                        viewRootRecord.SetIsChecked(false);
                    }
                }
            }
            // Adding rows always follow the requested state, whatever visibleOnly says.
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                viewRootRecord.SetIsChecked(isChecked);
            }
        }


        // ----------------------------------------------------------------------
        // 運用API

        public RecordChecked BeginRecordChecked() {
            // Unchecks every cached record, not just visible ones, before the RecordChecked object
            // is handed out.
            SetAllChecked(false, false);
            return new RecordChecked(this);
        }

        public TablePage GetTablePage() {
            return _tablePage;
        }

        // ----------------------------------------------------------------------
        // 内部API

        public void UpdateRecords(IList<RecordId> recordIds, long lastAge = long.MaxValue, XamDataGrid filterdDataGrid = null) {
            // Ids still being deleted are dropped so a reload before the delete is final does not
            // show them again.
            _recordIdList.Clear();
            _recordIdList.AddRange(recordIds.Where(id => !_deletingIdSet.Contains(id)));

            // Filler slots are used only for a filtered grid. Example: 120 ids leave 80 slots; 250
            // ids give -70, so no filler is kept.
            int recordCount = filterdDataGrid != null ? StoredViewRecordsMin - _recordIdList.Count : 0;

            _hiddenRecordIdList.Clear();
            // Built from the full recordIds, so a cached record that is being deleted still counts
            // as contained.
            var idSet = new HashSet<RecordId>(recordIds);
            var viewRecordDic = new Dictionary<RecordId, ViewRootRecord>();
            foreach (var pair in _viewRecordDic) {
                RecordId recordId = pair.Key;
                ViewRootRecord viewRootRecord = pair.Value;
                bool contained = idSet.Contains(recordId);
                // A cached record survives if it is in the new list, filler slots remain, it is
                // being edited, or it is checked, so edits and check marks survive a reload. Only
                // records missing from the list and taken while slots remain become hidden rows.
                // An edited or checked record kept after the slots run out is not hidden.
                if (contained || (recordCount > 0) || viewRootRecord.EditStatus != EditStatus.NoEdit || viewRootRecord.IsChecked) {
                    viewRootRecord.ResetChildren(lastAge);
                    viewRecordDic[recordId] = viewRootRecord;
                    if (!contained && recordCount > 0) {
                        _hiddenRecordIdList.Add(recordId);
                        recordCount--;
                    }
                }
            }
            // Replaced wholesale; wrappers left out are no longer reachable from this table.
            _viewRecordDic = viewRecordDic;
            _hiddenRecordIdSet = new HashSet<RecordId>(_hiddenRecordIdList);
            
            // Without root sort fields, the ids keep the order the caller gave.
            if (_rootViewBand.SortingFields != null) {
                SortRecordIds();
            }
            // The filter hides filler rows in the grid; it is rebuilt on every filtered update.
            if (filterdDataGrid != null) {
                UpdateRootRecordFilter(filterdDataGrid);
            }
            NotifyCollectionChanged(lastAge: lastAge);
            OnPropertyChanged(nameof(AllMembersAreChecked));
        }

        public bool IsHiddenRecord(ViewRootRecord viewRootRecord) {
            return _hiddenRecordIdSet.Contains(viewRootRecord.RecordId);
        }

        /// <summary>
        /// Clears every record filter on the root layout, then adds an IsHidden != true filter only
        /// when hidden rows exist.
        /// </summary>
        private void UpdateRootRecordFilter(XamDataGrid dataGrid) {
            var layoutKey = DataGridFieldManager.GetLayoutKey(RootViewBand);
            RecordFilterCollection recordFilters = dataGrid.FieldLayouts[layoutKey].RecordFilters;
            recordFilters.Clear();
            if (HasHiddenRecord) {
                var recordFilter = new RecordFilter {
                    FieldName = nameof(ViewRootRecord.IsHidden)
                };
                recordFilter.Conditions.Add(new ComparisonCondition(ComparisonOperator.NotEquals,  true));
                recordFilters.Add(recordFilter);
            }
        }

        /// <summary>
        /// _failingAction always runs first. Then exactly one handler runs: the notifier if given,
        /// otherwise FailedAction, otherwise an error shown through UiGlobal.
        /// </summary>
        internal void NotifyFailed(EditingResult result, EditingResultNotifier notifier = null) {
            _failingAction?.Invoke(result);
            if (notifier != null) {
                notifier.Notify(result);
            } else if (FailedAction != null) {
                FailedAction.Invoke(result);
            } else {
                _uiGlobal.ShowError(result);
            }
        }

        internal void NotifyDiscardChanges(ViewRootRecord viewRootRecord) {
            DiscardChanges(this, new RecordEventArgs(viewRootRecord));
        }

        /// <summary>
        /// 編集済みかどうかに関係なくレコードの数をカウントする（表示されないレコードも含む）
        /// </summary>
        public int GetAliveCount(bool includeAddingRecord = false) {
            // Counts non-deleted listed ids plus live adding rows, then adds the deleting ids.
            // Rows that are still new count only with includeAddingRecord. Deleting ids have been
            // taken out of _recordIdList, so none is counted twice.
            using (Db.BeginAccessLock()) {
                int existingCount = _recordIdList.Count(id => !_table.GetRecord(id).IsDeleted);
                int addingCount = _addingRecordPack.GetRecords().Count(r => r.IsAlive && (includeAddingRecord || !r.IsNewRecord));
                int deleting = _deletingIdSet.Count;
                return existingCount + addingCount + deleting;
            }
        }

        // 項目アクセス

        protected override int ListGetCount() {
            // Paging is handled by TablePage, so the count and indexes are those of the current
            // page.
            return _tablePage.ListGetCount();
        }

        // RootRecordを指定して、現在のページに表示されているそのレコードがグリッドの何行目かを返す
        protected override int ListIndexOf(ViewRootRecord record) {
            return _tablePage.ListIndexOf(record);
        }

        protected override ViewRootRecord ListGetItem(int index) {
            return _tablePage.ListGetItem(index);
        }

        /// <summary>
        /// An empty id stands for the adding row: the first one, or null when there is none. Any
        /// other id returns the cached wrapper or creates and caches a new one. TablePage uses this
        /// as its factory.
        /// </summary>
        public ViewRootRecord GetViewRootRecord(RecordId recordId) {
            if (recordId.IsEmpty) {
                if (_addingRecordPack.Count == 0) {
                    return null;
                }
                return _addingRecordPack.GetRecord(0);
            }
            if (!_viewRecordDic.TryGetValue(recordId, out ViewRootRecord viewRootRecord)) {
                viewRootRecord = new ViewRootRecord(_rootViewBand, recordId);
                _viewRecordDic[recordId] = viewRootRecord;
            }
            return viewRootRecord;
        }

        /// <summary>
        /// Looks in the cache first, then among adding rows, and creates a wrapper only for a
        /// non-empty id. Null comes back only for an id-less record that is not an adding row.
        /// </summary>
        public ViewRootRecord GetViewRootRecord(IRootRecord rootRecord) {
            RecordId recordId = rootRecord.Id;
            if (!recordId.IsEmpty) {
                if (_viewRecordDic.TryGetValue(recordId, out ViewRootRecord viewRootRecord)) {
                    return viewRootRecord;
                }
            }
            ViewRootRecord record = _addingRecordPack.FindRecord(rootRecord);
            if (record != null) {
                return record;
            }

            if (!recordId.IsEmpty) {
                var viewRootRecord = new ViewRootRecord(_rootViewBand, recordId);
                _viewRecordDic[recordId] = viewRootRecord;
                return viewRootRecord;
            }
            return null;
        }

        /// <summary>
        /// Compares by reference, so a different wrapper with the same id gives false.
        /// </summary>
        public bool HasViewRootRecord(ViewRootRecord viewRootRecord) {
            if (viewRootRecord == null) {
                return false;
            }
            RecordId recordId = viewRootRecord.RecordId;
            if (recordId.IsEmpty) {
                int count = _addingRecordPack.Count;
                for (int i = 0; i < count; i++) {
                    if (_addingRecordPack.GetRecord(i) == viewRootRecord) {
                        return true;
                    }
                }
                return false;
            }
            _viewRecordDic.TryGetValue(recordId, out ViewRootRecord record);
            return viewRootRecord == record;
        }

        /// <summary>
        /// Listed order first, then adding rows that are neither new nor hidden.
        /// </summary>
        public RecordId[] GetViewOrderedRecordIds() {
            var list = _recordIdList.ToList();
            list.AddRange(_addingRecordPack.GetRecords()
                .Where(r => !(r.IsNewRecord || r.IsHidden))
                .Select(r => r.RecordId));
            return list.ToArray();
        }

        // ----------------------------------------------------------------------
        // ITablePageSupporter

        protected override void ListSetItem(int index, ViewRootRecord item) {
            throw new NotImplementedException("ViewTable.ListSetItem()");
        }

        protected override IEnumerator<ViewRootRecord> ListGetEnumerator() {
            return _tablePage.ListGetEnumerator();
        }

        /// <summary>
        /// Consumes the one-shot initial content, registers the row and raises RecordAdded. Returns
        /// the page of its position: with 40 listed ids and this as the only adding row, index 40
        /// is used.
        /// </summary>
        protected override int ListAdd(ViewRootRecord record) {
            using (Db.BeginAccessLock()) {
                IRootRecord initialContentRecord = GetNextInitialContentRecord();
                record.InitializeForNewRecord(_rootViewBand, initialContentRecord);
                _addingRecordPack.AddRecord(record);

                RecordAdded(this, new RecordEventArgs(record));

                int recordCount = _recordIdList.Count + _addingRecordPack.Count - 1;
                return _tablePage.GetPageIndex(recordCount);
            }
        }

        /// <summary>
        /// Passes IsEditingMode so the pack can adjust how it clears the row.
        /// </summary>
        protected override bool ListRemove(ViewRootRecord record) {
            return _addingRecordPack.ClearAndRemove(record, IsEditingMode);
        }

        protected override void ListRemoveAt(int index)
        {
        }

        // ----------------------------------------------------------------------
        // 編集中通知

        /// <summary>
        /// 編集準備する
        /// </summary>
        public EditingContext StartEdit(ViewRootRecord viewRootRecord) {
            // Checks run in this order: deleted target, then permission (Add for a null or new
            // row, Change otherwise), then edit status.
            if (viewRootRecord != null && viewRootRecord.GetTargetRootRecord().IsDeleted) {
                return EditingContext.Deleted();
            }

            if (viewRootRecord == null || viewRootRecord.IsNewRecord) {
                if (!DbPermissions.IsRecordEditable(EditPermissionType.Add, _table.Id)) {
                    return EditingContext.NotPermitted();
                }
            } else {
                if (!DbPermissions.IsRecordEditable(EditPermissionType.Change, _table.Id)) {
                    return EditingContext.NotPermitted();
                }
            }
            // A null row, meaning a row about to be added, is treated as unedited.
            EditStatus editStatus = viewRootRecord?.EditStatus ?? EditStatus.NoEdit;
            switch (editStatus) {
            // A lock is already held or requested, so no new lock task is created.
            case EditStatus.Locking:
            case EditStatus.Locked:
                return EditingContext.Create(null);
            case EditStatus.Commiting:
                return EditingContext.Commiting();
            case EditStatus.NoEdit: {
                    RecordId recordId = RecordId.Empty;
                    if (viewRootRecord != null) {
                        recordId = viewRootRecord.RecordId;
                    }
                    // New rows ask for the lock with the empty id. A null task means the database
                    // refused the request locally.
                    Task<LockResult> task = Db.EditLockAsync(Table.Id, recordId);
                    if (task == null) {
                        return EditingContext.ClientContentionOrRestriction(Db);
                    }
                    return EditingContext.Create(task);
                }
            default:
                throw new ArgumentOutOfRangeException();
            }
        }

        // 追加行（追加途中で、かつIsNewRecordである行）を取り消す
        // 通知なし
        internal bool RemoveAddingRecord(ViewRootRecord record, bool verify = true) {
            return _addingRecordPack.RemoveRecord(record, verify);
        }

        /// <summary>
        /// Drops every adding row that has no edit status. Rows that already have an id go back
        /// into the cache through AddViewRecordDic; new ones are discarded.
        /// </summary>
        public bool RemoveNoEditAddingRecords() {
            var removed = false;
            
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                if (viewRootRecord.EditStatus == EditStatus.NoEdit) {
                    _addingRecordPack.RemoveRecord(viewRootRecord);
                    AddViewRecordDic(viewRootRecord);
                    removed = true;
                }
            }
            return removed;
        }
        
        public EditingResult DeleteRecords(ViewRootRecord[] records, Func<bool> confirmAction) {
            // All rows must be alive and unedited before one lock is requested for the whole set.
            if (records.Any(r => !r.IsAlive)) {
                return EditingResult.Deleted();
            }
            if (!records.All(r => r.EditStatus == EditStatus.NoEdit)) {
                return EditingResult.Editing();
            }
            IEnumerable<RecordId> recordIds = records.Select(r => r.RecordId);
            Task<LockResult> task = Db.EditLockAsync(Table.Id, recordIds);
            if (task == null) {
                return EditingResult.ClientContentionOrRestriction(Db);
            }
            // In auto-commit mode the user is asked while the lock request is in flight. On cancel
            // the lock is released in the background once granted.
            if (_autoCommit) {
                if (!confirmAction()) {
                    CancelLockAsync(task);
                    return EditingResult.Cancel();
                }
            }
            // Blocks the calling thread until the lock result arrives.
            task.Wait();
            LockResult lockResult = task.Result;
            if (!lockResult.IsSuccess) {
                return EditingResult.ServerLockError(lockResult);
            }
            RecordId[] idArr = records.Select(r => r.RecordId).ToArray();
            // Rows disappear from the list and the adding pack before any commit, and
            // _deletingIdSet keeps them out of later reloads.
            _deletingIdSet.AddRange(idArr);
            var idSet = new HashSet<RecordId>(idArr);
            _recordIdList.RemoveAll(recordId => idSet.Contains(recordId));
            _addingRecordPack.RemoveAll(record => idSet.Contains(record.RecordId));
            NotifyCollectionChanged();

            // Auto-commit deletes in the background. Otherwise the ids wait under their lock
            // number, and the edit-status event shows there is data to commit.
            if (_autoCommit) {
                DeleteRecordsAsync(idArr, lockResult.LockNo);
            } else {
                _commitPendingDeleteIdDic[lockResult.LockNo] = idArr;
                NotifyEditStatusChanged();
            }
            return EditingResult.Success();
        }

        /// <summary>
        /// Commits the delete with the lock already held; any exception is only logged, because
        /// nothing awaits this method.
        /// </summary>
        private async void DeleteRecordsAsync(RecordId[] idArr, EditLockNo lockNo, EditingResultNotifier notifier = null) {
            try {
                ITransaction transaction = Db.CreateTransaction(lockNo);
                transaction.DeletingRecords(Table.Id, idArr);
                long newAge = await Db.CommitAsync(transaction).WaitAsync();
                FinalizeCommitForDelete(idArr, newAge, transaction, notifier);
            } catch (Exception ex) {
                StaticLog.UnexpectedException(ex);
            }
        }

        /// <summary>
        /// A positive newAge means success: the ids leave _deletingIdSet only once that age is
        /// reached, so a reload before then still hides them. Otherwise they leave at once, the
        /// rows are restored and the failure is reported. Example: newAge 57 defers the removal to
        /// age 57; 0 restores.
        /// </summary>
        private void FinalizeCommitForDelete(RecordId[] idArr, long newAge, ITransaction transaction, EditingResultNotifier notifier = null) {
            Action<bool> func = isDirect => {
                Array.ForEach(idArr, id => _deletingIdSet.Remove(id));
            };
            if (newAge > 0) {
                AddAgeAction(newAge, func);
            } else {
                func(true);
                RestoreDeletingRecords(idArr);
                NotifyFailed(EditingResult.CommitError(transaction), notifier);
            }
        }

        /// <summary>
        /// In editing mode the ids are appended locally (unsorted, skipping duplicates) and the
        /// grid is reset. Otherwise the owner is asked to reload the id list.
        /// </summary>
        private void RestoreDeletingRecords(IList<RecordId> idList) {
            if (IsEditingMode) {
                foreach (RecordId recordId in idList) {
                    if (!_recordIdList.Contains(recordId)) {
                        _recordIdList.Add(recordId);
                    }
                }
                RefreshAll();
                _dataGridRefresher?.RequestUpdateRecords();
            } else {
                RequestToUpdateRecords(this, EventArgs.Empty);
            }
            NotifyEditStatusChanged();
        }

        /// <summary>
        /// If the lock was granted, it is released again; failures are only logged.
        /// </summary>
        internal async void CancelLockAsync(Task<LockResult> task) {
            try {
                await task;
                LockResult lockResult = task.Result;
                if (!lockResult.IsSuccess) {
                    return;
                }
                await Db.EditUnlockAsync(lockResult.LockNo);
            } catch (Exception ex) {
                StaticLog.UnexpectedException(ex);
            }
        }

        // ----------------------------------------------------------------------
        // 編集中

        public bool HasDataToCommit() {
            // A deleted table never has anything to commit. Otherwise edited cached rows, edited
            // adding rows and pending deletes all count.
            if (_table.IsDeleted) {
                return false;
            }
            if (_viewRecordDic.Select(pair => pair.Value).Any(record => record.HasDataToCommit())) {
                return true;
            }
            if (_addingRecordPack.GetRecords().Any(record => record.HasDataToCommit())) {
                return true;
            }
            if (_commitPendingDeleteIdDic.Count > 0) {
                return true;
            }
            return false;
        }

        public async Task<EditingResult> CommitAllRecordsAsync() {
            if (_table.IsDeleted) {
                // 集計テーブルを先に削除した親子表構造の場合、子表の全行が削除されている
                // この場合、空振りして成功を返す
                return EditingResult.Success();
            }

            // Ending the grid's edit mode first makes the in-cell value part of the record; if the
            // grid refuses, nothing is committed.
            if (_dataPresenter != null && !DataGridHelper.EndEditMode(_dataPresenter, false)) {
                return EditingResult.Cancel();
            }

            // 編集中の行確定
            var notifier = new EditingResultNotifier();
            // Rows are committed one at a time through the shared notifier, and the first error
            // stops the rest. Pending deletes are not committed here.
            foreach (ViewRootRecord viewRootRecord in GetViewRootRecordsForCommit()) {
                viewRootRecord.Commit(notifier);
                EditingResult result = await notifier.WaitForResultAsync();
                if (result.IsError) {
                    return result;
                }
            }

            // 追加行
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                if (viewRootRecord.HasDataToCommit()) {
                    viewRootRecord.Commit(notifier);
                    EditingResult result = await notifier.WaitForResultAsync();
                    if (result.IsError) {
                        return result;
                    }
                }
            }
            return EditingResult.Success();
        }

        private ViewRootRecord[] GetViewRootRecordsForCommit() {
            return _viewRecordDic.Values.Where(r => r.HasDataToCommit()).ToArray();
        }

        /// <summary>
        /// Releases every cached row's lock and every adding row. Pending delete locks are released
        /// and their ids leave _deletingIdSet, so the next UpdateRecords shows those rows again.
        /// Returns whether there was anything to release.
        /// </summary>
        public async Task<bool> UnlockAllAsync() {
            bool hasTarget = false;
            bool isEditingMode = IsEditingMode;
            foreach (ViewRootRecord viewRootRecord in _viewRecordDic.Values.ToArray()) {
                hasTarget = true;
                await viewRootRecord.EditUnlockAsync();
            }
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                hasTarget = true;
                // When the pack reports true, the wrapper moves into the cache.
                if (await _addingRecordPack.ClearAndRemoveAsync(viewRootRecord, isEditingMode)) {
                    AddViewRecordDic(viewRootRecord);
                }
            }
            foreach (var pair in _commitPendingDeleteIdDic.ToArray()) {
                hasTarget = true;
                EditLockNo lockNo = pair.Key;
                RecordId[] recordIds = pair.Value;
                await Db.EditUnlockAsync(lockNo);
                Array.ForEach(recordIds, id => _deletingIdSet.Remove(id));
            }
            _commitPendingDeleteIdDic.Clear();
            if (hasTarget) {
                NotifyEditStatusChanged();
            }
            return hasTarget;
        }

        /// <summary>
        /// New rows have no id and are skipped, and an existing cache entry wins over the given
        /// wrapper.
        /// </summary>
        internal void AddViewRecordDic(ViewRootRecord viewRootRecord) {
            if (viewRootRecord.IsNewRecord) {
                return;
            }
            if (!_viewRecordDic.ContainsKey(viewRootRecord.RecordId)) {
                _viewRecordDic[viewRootRecord.RecordId] = viewRootRecord;
            }
        }

        public RecordId[] GetCheckedRecordIds() {
            // Checked cached ids are put in table order; after that, at most one checked
            // adding-row id is appended.
            RecordId[] recordIds = _viewRecordDic.Where(pair => pair.Value.IsChecked).Select(pair => pair.Key).ToArray();
            RecordId.Sort(recordIds, _table);
            var idSet = new HashSet<RecordId>(_addingRecordPack.GetRecords().Where(record => record.IsChecked).Select(record => record.RecordId));
            if (idSet.Count == 0) {
                return recordIds;
            }
            return new List<RecordId>(recordIds) {idSet.First()}.ToArray();
        }

        /// <summary>
        /// Tableのエイジ情報
        /// </summary>
        public void AgeUpdated() {
            // Passes the database on so the executor can compare its current age with the ages of
            // registered actions.
            _ageExecutor.Updated(Db);
        }

        /// <summary>
        /// The action's bool argument is true when it is invoked directly, as
        /// FinalizeCommitForDelete does on failure.
        /// </summary>
        public bool AddAgeAction(long age, Action<bool> action) {
            return _ageExecutor.Add(age, action);
        }

        public void NewRecordCommitted(RecordId recordId) {
            _usageInfoManager?.NewRecordCommitted(recordId);
        }

        /// <summary>
        /// Adds the same rows CommitAllRecordsAsync would commit to a caller-owned transaction.
        /// Each pending delete adds its lock number and deletes, plus a callback that clears the
        /// entry and finalizes once the outcome is known.
        /// </summary>
        public async Task CreateTransactionAsync(ITransaction transaction, CommitHelper commitHelper) {
            var notifier = new EditingResultNotifier();
            foreach (ViewRootRecord viewRootRecord in GetViewRootRecordsForCommit()) {
                if (await viewRootRecord.CreateTransactionAsync(transaction, notifier)) {
                    commitHelper.ToAddOrChange(viewRootRecord);
                }
            }
            foreach (ViewRootRecord viewRootRecord in _addingRecordPack.GetRecords()) {
                if (viewRootRecord.HasDataToCommit()) {
                    if (await viewRootRecord.CreateTransactionAsync(transaction, notifier)) {
                        commitHelper.ToAddOrChange(viewRootRecord);
                    }
                }
            }
            foreach (var pair in _commitPendingDeleteIdDic.ToArray()) {
                EditLockNo lockNo = pair.Key;
                RecordId[] idArr = pair.Value;
                transaction.AddLockNo(lockNo);
                transaction.DeletingRecords(Table.Id, idArr);
                commitHelper.ToDelete((newAge, tr, n) => {
                    _commitPendingDeleteIdDic.Remove(lockNo);
                    FinalizeCommitForDelete(idArr, newAge, tr, n);
                });
            }
        }

        // ----------------------------------------------------------------------
        // ソート

        public void Sort(BandId bandId, SortingField[] sortingFields) {
            // A root band sort reorders the ids. A child band only stores its sort fields; unknown
            // band ids are ignored.
            if (_rootViewBand.Band.Id == bandId) {
                _rootViewBand.SetSortingFields(sortingFields);
                SortRecordIds();
            } else {
                if (!_viewBandDic.TryGetValue(bandId, out ViewBand viewBand)) {
                    return;
                }
                viewBand.SetSortingFields(sortingFields);
            }
            NotifyCollectionChanged(bandId);
        }

        private void SortRecordIds() {
            // Without sort fields the ids return to table order. Otherwise keys are read under the
            // access lock, and the sort itself runs after the lock is released. Timings go to
            // Trace.
            var sw = new Stopwatch();

            SortingField[] sortingFields = _rootViewBand.SortingFields;
            if (sortingFields == null) {
                sw.Restart();
                var recordIds = _recordIdList.ToArray();
                RecordId.Sort(recordIds, _table);
                _recordIdList.Clear();
                _recordIdList.AddRange(recordIds);
                Trace.WriteLine("Sort(original)time: " + sw.Elapsed);
                return;
            }

            FieldSorter<RecordId> sorter;
            using (Db.BeginAccessLock()) {
                var recordIds = _recordIdList.ToArray();
                sw.Restart();
                sorter = new FieldSorter<RecordId>(_table, sortingFields, recordIds.Length, true);
                for (int i = 0; i < recordIds.Length; i++) {
                    RecordId recordId = recordIds[i];
                    IRootRecord record = _table.GetRecord(recordId);
                    int recordOrderNo = _table.GetRecordOrderNo(recordId);
                    // The record order number is passed with each record so the sorter can break
                    // ties in table order.
                    sorter.SetRecord(i, record, recordId, recordOrderNo);
                }
                Trace.WriteLine("Sort(prepare) time: " + sw.Elapsed);
            }

            sw.Restart();
            RecordId[] idArr = sorter.Sort();
            Trace.WriteLine("Sort(main)    time: " + sw.Elapsed);
            _recordIdList.Clear();
            _recordIdList.AddRange(idArr);
        }

        /// <summary>
        /// Returns null when no state exists and create is false.
        /// </summary>
        internal EditingRecordCellState GetEditingRecordCellState(ViewRootRecord viewRootRecord, bool create) {
            if (_editingRecordCellStateDic.TryGetValue(viewRootRecord, out EditingRecordCellState state)) {
                return state;
            }
            if (create) {
                _editingRecordCellStateDic[viewRootRecord] = state = new EditingRecordCellState();
                return state;
            }
            return null;
        }

        internal void ClearEditingRecordCellState(ViewRootRecord viewRootRecord) {
            _editingRecordCellStateDic.Remove(viewRootRecord);
        }

        /// <summary>
        /// Picked up by the next row added through ListAdd and then cleared.
        /// </summary>
        public void SetNextInitialContentRecord(IRootRecord contentRecord) {
            _nextInitialContentRecord = contentRecord;
        }

        private IRootRecord GetNextInitialContentRecord() {
            if (_nextInitialContentRecord == null) {
                return null;
            }
            IRootRecord ret = _nextInitialContentRecord;
            _nextInitialContentRecord = null;
            return ret;
        }

        [Conditional("DEBUG")]
        private void VerifyNextInitialContentRecord() {
        }

        /// <summary>
        /// Shows the table's name, id and deleted flag, for debugging.
        /// </summary>
        public override string ToString() {
            return new {_table.Name, _table.Id, _table.IsDeleted}.ToString();
        }

        /// <summary>
        /// Used by NotifyFailed when no notifier is given; when null, errors go to
        /// UiGlobal.ShowError.
        /// </summary>
        public Action<EditingResult> FailedAction { get; set; }
    }
}
