/*
 * Handles drag-and-drop of values onto the cells of a XamDataGrid. The constructor subscribes to
 * the grid's preview drag-over, drag-leave and drop events. Drag-over finds the cell under the
 * pointer, resolves its database field and read-only state, sets the allowed drag effects and
 * shows a popup; leave and drop hide that popup. On drop, the dragged value is extracted for the
 * field, the cell is put into edit mode and an editing context is opened. The value is then
 * written into the view record and the cell is refreshed, and ValueInputed is raised only after
 * the context is disposed.
 */
using System;
using System.Windows;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.DataGrid
{
    public class DataGridDragger
    {
        private readonly UiGlobal _uiGlobal;

        private readonly XamDataGrid _dataGrid;
        /// <summary>
        /// Supplies an editing context for a cell. A drop is abandoned when the returned context
        /// reports an error.
        /// </summary>
        private readonly Func<Cell, EditingContext> _cellEditingFunc;
        /// <summary>
        /// May be null; in that case the view root record is taken from the cell's ultimate parent
        /// record instead.
        /// </summary>
        private readonly Func<ViewRootRecord> _getViewRootRecordFunc;
        private readonly DragOverPopup _dragOverPopup;

        private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        public event EventHandler<DataGridCellEventArgs> ValueInputed;


        public DataGridDragger(UiGlobal uiGlobal, XamDataGrid dataGrid, Func<Cell, EditingContext> cellEditingFunc, Func<ViewRootRecord> getViewRootRecordFunc)
        {
            _uiGlobal = uiGlobal;

            _dataGrid = dataGrid;
            _dragOverPopup = new DragOverPopup(dataGrid);

            _cellEditingFunc = cellEditingFunc;

            _getViewRootRecordFunc = getViewRootRecordFunc;

            dataGrid.PreviewDragOver += DataGridDragOver;
            dataGrid.PreviewDragLeave += DataGridDragLeave;
            dataGrid.PreviewDrop += DataGridDrop;
        }


        private void DataGridDragOver(object sender, DragEventArgs e)
        {
            var cellValuePresenter = (e.OriginalSource as DependencyObject)
                .GetAncestorFromType<CellValuePresenter>(false);

            // When the pointer is not over a cell, or the cell maps to no database field, the drag
            // effects are set with a null field and read-only true, and the popup is hidden.
            var field = cellValuePresenter == null ? null : GetDbField(cellValuePresenter.Field);
            if (field == null)
            {
                e.SetDragEffects(null, true);
                _dragOverPopup.Hide();

                return;
            }

            var viewRootRecord = GetViewRootRecord(cellValuePresenter);

            // With no view root record the record counts as new, and that flag is what the
            // read-only check receives.
            var isNewRecord = viewRootRecord?.IsNewRecord ?? true;

            var isReadOnly = field.IsReadOnly(isNewRecord, DbPermissions);

            e.SetDragEffects(field, isReadOnly);
            _dragOverPopup.Show(cellValuePresenter, e);
        }

        private void DataGridDragLeave(object sender, DragEventArgs e)
        {
            e.SetHandled();

            _dragOverPopup.Hide();
        }

        private void DataGridDrop(object sender, DragEventArgs e)
        {
            e.SetHandled();

            _dragOverPopup.Hide();

            var cellValuePresenter = (e.OriginalSource as DependencyObject)
                .GetAncestorFromType<CellValuePresenter>(false);

            if (cellValuePresenter == null)
            {
                return;
            }

            var field = GetDbField(cellValuePresenter.Field);

            // GetDragObject reports whether the dragged data yields a value for this field. If it
            // does not, the drop ends after being marked handled and hiding the popup.
            if (!e.GetDragObject(field, out var value))
            {
                return;
            }

            var cell = cellValuePresenter.Record.Cells[cellValuePresenter.Field.Index];
            if (!DataGridHelper.SetEditMode(_dataGrid, cell))
            {
                return;
            }

            // Declared outside the using block so the event can be raised after the editing
            // context has been disposed.
            IViewRecord viewRecord;

            using (var editingContext = _cellEditingFunc(cell))
            {
                if (editingContext.IsError)
                {
                    return;
                }

                viewRecord = cellValuePresenter.Record
                    .GetViewRecord();

                viewRecord.InputCell(field, value);
                DataGridController.RefreshCells(cellValuePresenter.Record, new[] { field.Id }, false);
            }

            ValueInputed?.Invoke(this, new DataGridCellEventArgs(viewRecord, field, cell));
        }

        private ViewRootRecord GetViewRootRecord(CellValuePresenter cellValuePresenter)
        {
            if (_getViewRootRecordFunc == null)
            {
                return cellValuePresenter?.Record.UltimateParentRecord.GetViewRootRecord();
            }

            return _getViewRootRecordFunc();
        }

        private static DataStructure.IField GetDbField(Field uiField) => DataGridFieldManager.GetDbField(uiField, true);
    }
}
