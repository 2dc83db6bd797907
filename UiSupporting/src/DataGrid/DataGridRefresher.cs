/*
 * Keeps the cells shown in a XamDataGrid in step with the database by re-reading cell values when
 * the database's Age or current time has moved since the last Reset. Reset takes a snapshot of
 * Age, GetNow and ShareSettingAge, and ShouldRefresh compares the live values with that snapshot.
 * Both the CellsInViewChanged handler and Refresh go through RefreshInternal, which takes the
 * database access lock before RefreshReal walks the visible blocks. Records whose root age is no
 * newer than the snapshot only have their dynamic fields re-read, while newer records, or a forced
 * refresh, re-read every visible field. The class also tracks an editing-mode flag guarded by an
 * optional veto function, and a pending update-records request that a successful mode change
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Record = Infragistics.Windows.DataPresenter.Record;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using UtilitiesLib.Log;

namespace UiSupporting.DataGrid
{
    public class DataGridRefresher
    {
        private readonly XamDataGrid _dataGrid;
        private readonly IDatabase _db;
        private readonly ITable _table;
        /// <summary>
        /// Set by RequestUpdateRecords and read by ShouldUpdateRecords; SetEditingMode puts it back
        /// to false after each successful mode change.
        /// </summary>
        private bool _updateRecordsRequest;

        public bool IsEditingMode { get; private set; }

        public event EventHandler EditingModeChanged;
        /// <summary>
        /// Optional veto that SetEditingMode calls with the requested mode; while it is null every
        /// change is allowed.
        /// </summary>
        private Func<bool, bool> _canChangeEditingModeFunc;

        public DataGridRefresher(XamDataGrid dataGrid, ITable table)
        {
            _dataGrid = dataGrid;
            _db = table.Db;
            _table = table;
            // Scrolling new cells into view re-reads them, but only when ShouldRefresh reports the
            // snapshot is stale.
            dataGrid.CellsInViewChanged += DataGridCellsInViewChanged;
        }

        public void RequestUpdateRecords()
        {
            _updateRecordsRequest = true;
        }

        public bool ShouldUpdateRecords()
        {
            return _updateRecordsRequest;
        }

        public DataChangeInfo GetResetInfo()
        {
            // Packs the snapshot taken by Reset; before the first Reset the values are the
            // defaults, 0 and DateTime.MinValue.
            return new DataChangeInfo(_db, _resetAge, _resetNow, _resetShareSettingAge);
        }

        public bool SetEditingMode(bool b, bool setEditModeToActiveCell = true)
        {
            // Asking for the mode already set reports success without consulting the veto or
            // raising EditingModeChanged.
            if (IsEditingMode == b)
            {
                return true;
            }

            // The null-conditional turns a missing func into null, which is not false, so the
            // change goes ahead; only an explicit false refuses it.
            if (_canChangeEditingModeFunc?.Invoke(b) != false)
            {
                IsEditingMode = b;

                if (b && setEditModeToActiveCell)
                {
                    // Entering editing mode also puts the active cell into edit; pass
                    // setEditModeToActiveCell false to switch the mode without touching the cell.
                    DataGridHelper.SetEditMode(_dataGrid, _dataGrid.ActiveCell);
                }

                EditingModeChanged?.Invoke(this, EventArgs.Empty);
                // Listeners run before the request is cleared, so a handler that calls
                // ShouldUpdateRecords still sees a pending request.
                _updateRecordsRequest = false;
                return true;
            }

            return false;
        }

        public void SetCanChangeEditingModeFunc(Func<bool, bool> func)
        {
            _canChangeEditingModeFunc = func;
        }

        private long _resetAge;
        private static readonly Logger Log = Logger.Get("DataGridRefresher", false);
        private DateTime _resetNow;
        private long _resetShareSettingAge;

        /// <summary>
        /// Sets the baseline that ShouldRefresh and RefreshReal compare against; ShareSettingAge is
        /// stored but only travels out through GetResetInfo.
        /// </summary>
        public void Reset()
        {
            _resetAge = _db.Age;
            _resetNow = _db.GetNow();
            _resetShareSettingAge = _db.ShareSettingAge;
        }

        public bool ShouldRefresh()
        {
            var age = _db.Age;
            var now = _db.GetNow();
            // Either a database change or a moving clock makes the view stale; with _resetAge 10
            // and Age now 11, this returns true even if GetNow is unchanged.
            return age != _resetAge || now != _resetNow;
        }

        private void DataGridCellsInViewChanged(object sender, CellsInViewChangedEventArgs e)
        {
            // No Reset follows, so later scrolls keep re-reading cells until the owner calls
            // Reset.
            if (ShouldRefresh())
            {
                RefreshInternal(e.CurrentCellsInView);
            }
        }

        public void Refresh(bool forceAllCells = false)
        {
            // Unlike the CellsInViewChanged path, this refreshes without first checking
            // ShouldRefresh.
            var cellsInView = _dataGrid.GetCellsInView();
            RefreshInternal(cellsInView, forceAllCells);
        }

        private void RefreshInternal(List<VisibleDataBlock> cellsInView, bool forceAllCells = false)
        {
            // The lock is held across the whole walk and released by using even if RefreshReal
            // throws.
            using (_db.BeginAccessLock())
            {
                RefreshReal(cellsInView, forceAllCells);
            }
        }

        private void RefreshReal(List<VisibleDataBlock> cellsInView, bool forceAllCells)
        {
            // Fetched once per refresh, then narrowed to each block's fields by GetDynamicFields.
            var dynamicFieldIdSet = _db.GetDynamicFieldSet(_table.Id);
            foreach (var block in cellsInView)
            {
                var dynamicFields = GetDynamicFields(dynamicFieldIdSet, block.Fields);
                foreach (DataRecord dataRecord in block.Records)
                {
                    if (dataRecord.DataItem is IViewRecord rec)
                    {
                        // Appearance is re-notified for every visible view record, even when no
                        // cell value is re-read for it.
                        rec.NotifyAppearanceProperty();
                        // Age is read from the root record, so a child row is judged by its
                        // top-level record.
                        var rootRecord = rec.Record.GetRootRecord(true);
                        var age = rootRecord.Age;

                        // With _resetAge 10, a root record of age 10 re-reads only the dynamic
                        // fields, while age 11 or forceAllCells re-reads every field in the block.
                        var dynamicFieldsOnly = !forceAllCells && age <= _resetAge;
                        string refText = dynamicFieldsOnly ? "dynamic" : "all";
                        Log.WriteLine(string.Format("Refresh record={0}({1}), age{2}, fields={3}", rootRecord.Id, rootRecord.GetCaptionName(), age, refText));
                        foreach (var field in dynamicFieldsOnly ? dynamicFields : block.Fields)
                        {
                            var dbField = DataGridFieldManager.GetDbField(field, false);
                            // Grid fields with no database field behind them are skipped.
                            if (dbField != null)
                            {
                                RefreshCellValue(dataRecord, field, dbField);
                            }
                        }
                    }
                }
            }
        }

        public void RefreshRecordWithDynamicFields(DataRecord dataRecord, FieldId[] appendedFieldIds)
        {
            if (dataRecord == null)
            {
                return;
            }

            using (_db.BeginAccessLock())
            {
                var dynamicFieldIdSet = _db.GetDynamicFieldSet(_table.Id);
                // Adds the extra ids into the set returned by GetDynamicFieldSet; appendedFieldIds
                // must not be null.
                dynamicFieldIdSet.AddRange(appendedFieldIds);
                // Starting at the top-level record covers the whole tree under it; if that parent
                // is not a DataRecord the cast gives null and nothing is refreshed.
                RefreshRecordInternal(dataRecord.UltimateParentRecord as DataRecord, dynamicFieldIdSet);
            }
        }

        /// <summary>
        /// Unlike RefreshRecordWithDynamicFields, this takes no database access lock; a null
        /// fieldIdSet re-reads every field.
        /// </summary>
        public static void RefreshRecord(DataRecord rootDataRecord, HashSet<FieldId> fieldIdSet)
        {
            RefreshRecordInternal(rootDataRecord, fieldIdSet);
        }

        private static void RefreshRecordInternal(DataRecord dataRecord, HashSet<FieldId> fieldIdSet)
        {
            // Null records and records whose data item is not an IViewRecord are ignored.
            if (!(dataRecord?.DataItem is IViewRecord rec))
            {
                return;
            }

            rec.NotifyAppearanceProperty();
            foreach (var field in dataRecord.FieldLayout.Fields)
            {
                var dbField = DataGridFieldManager.GetDbField(field, false);
                if (dbField != null)
                {
                    // A null set means every field that has a database field is refreshed.
                    if (fieldIdSet == null || fieldIdSet.Contains(dbField.Id))
                    {
                        RefreshCellValue(dataRecord, field, dbField);
                    }
                }
            }

            if (dataRecord.HasChildren)
            {
                // Each child is cast to ExpandableFieldRecord, and its own children are the nested
                // rows, recursed into with the same field set.
                foreach (ExpandableFieldRecord record in dataRecord.ChildRecords)
                {
                    foreach (Record record1 in record.ChildRecords)
                    {
                        // Rows that are not DataRecords become null here and return at once.
                        RefreshRecordInternal(record1 as DataRecord, fieldIdSet);
                    }
                }
            }
        }

        private static void RefreshCellValue(DataRecord dataRecord, Field field, IField dbField)
        {
            dataRecord.RefreshCellValue(field);
        }

        /// <summary>
        /// Fields in the block without a database field are skipped, as in the refresh loops.
        /// </summary>
        private static List<Field> GetDynamicFields(HashSet<FieldId> dynamicFieldIdSet, List<Field> fields)
        {
            // Keeps the block's field order; an empty id set gives an empty list.
            var list = new List<Field>();
            foreach (var field in fields)
            {
                var dbField = DataGridFieldManager.GetDbField(field, false);
                if (dbField != null && dynamicFieldIdSet.Contains(dbField.Id))
                {
                    list.Add(field);
                }
            }

            return list;
        }
    }
}
