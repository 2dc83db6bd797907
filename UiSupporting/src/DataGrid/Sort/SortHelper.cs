using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid.Sort
{
    /// <summary>
    /// Lets the user reorder a grid's records by dragging them (from the record selector, or from
    /// any cell when rows are draggable); the records move in the grid's source list.
    /// </summary>
    public class SortHelper
    {
        private readonly XamDataGrid _dataGrid;
        private readonly bool _rowDraggable;
        private readonly bool _sortableOnlyDisplayField;
        private readonly bool _resetSortByRepopulate;
        private readonly DataGridZoomBox _zoomBox;
        private readonly bool _useAutoScroll;

        private DraggingTarget _target;
        private Point _startPoint;
        private bool _isDragging;
        private AutoScrollTask _autoScrollTask;

        /// <summary>Raised before the records move; the move is dropped when cancelled.</summary>
        public event EventHandler<SortHelperCancelEventArgs> OrderChanging;

        /// <summary>Raised after the records moved.</summary>
        public event EventHandler OrderChanged;

        /// <summary>Which drags this helper takes; null takes all.</summary>
        public Func<DraggingTarget, bool> CanHandleFunc { get; set; }

        /// <param name="rowDraggable">A drag may start from any cell of a row, not only from its record selector.</param>
        /// <param name="sortableOnlyDisplayField">Only records that are shown (not filtered out) are moved.</param>
        /// <param name="resetSortByRepopulate">After a move the grid's field sort is cleared, so the new order shows.</param>
        /// <param name="zoomBox">The grid's zoom, by which the auto-scroll distance is scaled.</param>
        /// <param name="useAutoScroll">Dragging beyond the grid's top or bottom scrolls it.</param>
        public SortHelper(XamDataGrid dataGrid, bool rowDraggable = true, bool sortableOnlyDisplayField = false,
            bool resetSortByRepopulate = false, DataGridZoomBox zoomBox = null, bool useAutoScroll = true)
        {
            _dataGrid = dataGrid;
            _rowDraggable = rowDraggable;
            _sortableOnlyDisplayField = sortableOnlyDisplayField;
            _resetSortByRepopulate = resetSortByRepopulate;
            _zoomBox = zoomBox;
            _useAutoScroll = useAutoScroll;

            dataGrid.PreviewMouseLeftButtonDown += DataGridPreviewMouseLeftButtonDown;
            dataGrid.PreviewMouseMove += DataGridPreviewMouseMove;
            dataGrid.PreviewMouseLeftButtonUp += DataGridPreviewMouseLeftButtonUp;
            dataGrid.LostMouseCapture += (_, __) => { if (_isDragging && Mouse.Captured == null) Reset(); };
        }

        private void DataGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Reset();
            var target = DraggingTarget.GetTarget(e.OriginalSource, _rowDraggable);
            if (target == null) return;
            if (CanHandleFunc != null && !CanHandleFunc(target)) return;
            if (!target.DragPrepare()) return;
            _target = target;
            _startPoint = e.GetPosition(_dataGrid);
        }

        private void DataGridPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_target == null) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                Reset();
                return;
            }

            var point = e.GetPosition(_dataGrid);
            if (!_isDragging)
            {
                if (Math.Abs(point.Y - _startPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                if (!BeginDrag()) return;
            }

            UpdateDestination(point);
            UpdateAutoScroll(point);
            e.Handled = true;
        }

        private bool BeginDrag()
        {
            var selected = _dataGrid.SelectedItems.Records.Cast<Record>().ToList();
            if (!selected.Contains(_target.Record))
                selected = new[] { _target.Record }.ToList();
            if (_sortableOnlyDisplayField)
                selected = selected.Where(record => !(record is DataRecord dataRecord) || !dataRecord.IsFilteredOut).ToList();
            if (!_target.SetSourceRecords(selected))
            {
                Reset();
                return false;
            }
            _target.BeginDrag(_dataGrid);
            _isDragging = true;
            return true;
        }

        /// <summary>
        /// The drop index is the row under the pointer, or the one after it in its lower half.
        /// </summary>
        private void UpdateDestination(Point point)
        {
            var presenter = (_dataGrid.InputHitTest(point) as DependencyObject).GetDataRecordPresenter();
            if (presenter?.Record == null || !_target.IsSameLayer(presenter))
                return;
            var index = presenter.Record.VisibleIndex;
            var local = _dataGrid.TranslatePoint(point, presenter);
            if (local.Y > presenter.ActualHeight / 2)
                index++;
            _target.DestVisibleIndex = index;
        }

        private void UpdateAutoScroll(Point point)
        {
            if (!_useAutoScroll) return;
            double distance = point.Y < 0 ? point.Y : point.Y > _dataGrid.ActualHeight ? point.Y - _dataGrid.ActualHeight : 0;
            if (_zoomBox != null && _zoomBox.Zoom > 0)
                distance = distance * 100 / _zoomBox.Zoom;
            if (distance == 0)
            {
                _autoScrollTask?.Stop();
                _autoScrollTask = null;
                return;
            }
            if (_autoScrollTask == null)
                _autoScrollTask = new AutoScrollTask(_dataGrid, (int)distance);
            else
                _autoScrollTask.UpdateMouseDistance((int)distance);
        }

        private void DataGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
            {
                Reset();
                return;
            }
            var target = _target;
            Reset();
            e.Handled = true;
            if (!target.ShouldMove()) return;

            var args = new SortHelperCancelEventArgs(target);
            OrderChanging?.Invoke(this, args);
            if (args.Cancel) return;

            target.MoveRecords();
            if (_resetSortByRepopulate)
            {
                foreach (var layout in _dataGrid.FieldLayouts)
                    layout.SortedFields.Clear();
            }
            OrderChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Reset()
        {
            _autoScrollTask?.Stop();
            _autoScrollTask = null;
            if (_isDragging)
            {
                _isDragging = false;
                _target.EndDrag();
            }
            _target = null;
        }
    }
}
