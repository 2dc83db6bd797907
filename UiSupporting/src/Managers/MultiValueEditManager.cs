/*
 * Hosts a single MultiValueEditor in a reusable tool window that serves one edit owner at a time.
 * It remembers each field's data column width between openings and scales the window and drag
 * popup to a zoom percentage. It also routes drag-and-drop onto editor cells. ShowEditor binds an
 * owner and shows the window. HideEditor, which also handles the window's close button, ends
 * editing, saves the width, hides the window and notifies that owner. Only CloseAll really closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace UiSupporting.Managers
{
    public class MultiValueEditManager : IEditManager, IUiManager
    {
        public class LayoutContent
        {
            public double GetFieldWidth(IField field)
            {
                long key = GetKey(field);
                // Fields with no stored width fall back to DataGridFieldWidthController's default.
                return (WidthDictionary.TryGetValue(key, out var width)) ? width : DataGridFieldWidthController.GetDefaultWidth(field);
            }

            public void SetFieldWidth(IField field, double width)
            {
                // Zero, negative and NaN widths fail this test and are not stored, so an
                // unmeasured cell keeps the earlier width.
                if (width > 0.0)
                {
                    long key = GetKey(field);
                    WidthDictionary[key] = width;
                }
            }

            private static long GetKey(IField field)
            {
                ITable table = field.GetTable();
                // Packs the table id into the high 32 bits and the field id into the low bits,
                // e.g. table 3 and field 5 give 12884901893.
                return ((long)table.Id.Value << 32) | field.Id.Value;
            }

            public Dictionary<long, double> WidthDictionary = new Dictionary<long, double>();
        }

        private readonly UiGlobal _uiGlobal;

        private readonly LayoutContent _layoutContent;

        private readonly MultiValueEditor _multiEditor;

        private readonly DragOverPopup _dragOverPopup;

        private readonly Window _window;

        private readonly ZoomHelper _zoomHelper;

        /// <summary>
        /// Owner of the editing session currently shown; null when the editor is free.
        /// </summary>
        private IEditOwner _editOwner;

        private object _context;

        /// <summary>
        /// Set only by CloseAll so that WindowClosing lets the close go through.
        /// </summary>
        private bool _close;

        public EditManagerType EditType => EditManagerType.MultiValue;

        public MultiValueEditManager(UiGlobal uiGlobal, LayoutContent layoutContent)
        {
            _uiGlobal = uiGlobal;
            _layoutContent = layoutContent;
            _multiEditor = new MultiValueEditor(uiGlobal, false);
            _dragOverPopup = new DragOverPopup(_multiEditor);
            _window = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowStyle = WindowStyle.ToolWindow,
                Content = _multiEditor
            };
            _zoomHelper = new ZoomHelper(_window, _dragOverPopup.MainGrid);
            _window.SizeChanged += WindowSizeChanged;
            _window.Closing += WindowClosing;
            _multiEditor.PreviewDragOver += MultiEditorDragOver;
            _multiEditor.PreviewDragLeave += MultiEditorDragLeave;
            _multiEditor.PreviewDrop += MultiEditorDrop;
            _multiEditor.ErrorOccurred += delegate (object sender, MessageEventArgs args)
            {
                uiGlobal.ShowMessage(args.Message);
            };
        }

        public bool IsDialogOpen(IEditOwner editOwner)
        {
            return !(_editOwner != editOwner) && _window.IsVisible;
        }

        public bool HasEditingData(IEditOwner editOwner)
        {
            return _editOwner == editOwner && _multiEditor.HasEditingData();
        }

        public Array GetDataArray(IEditOwner editOwner)
        {
            if (_editOwner != editOwner)
            {
                throw new InvalidOperationException("invalid EditOwner");
            }
            return _multiEditor.GetDataArray();
        }

        private void MultiEditorDragOver(object sender, DragEventArgs e)
        {
            e.SetDragEffects(_multiEditor.Field, _multiEditor.IsReadOnly);
            CellValuePresenter cellValuePresenter = _multiEditor.FindEditorCell(e);
            if (cellValuePresenter != null)
            {
                _dragOverPopup.Show(cellValuePresenter, e);
            }
            else
            {
                _dragOverPopup.Hide();
            }
        }

        private void MultiEditorDragLeave(object sender, DragEventArgs e)
        {
            e.SetHandled();
            _dragOverPopup.Hide();
        }

        private void MultiEditorDrop(object sender, DragEventArgs e)
        {
            e.SetHandled();
            _dragOverPopup.Hide();
            CellValuePresenter cellValuePresenter = _multiEditor.FindEditorCell(e);
            if (cellValuePresenter == null || !e.GetDragObject(_multiEditor.Field, out var dragObject))
            {
                return;
            }
            _multiEditor.SetDataAndActive(dragObject, cellValuePresenter);
        }

        public bool ShowEditor(IEditOwner editOwner, UIElement targetElement, object label, Array array, IField field, bool isAdd, int zoom, object context = null)
        {
            // If another owner still holds the editor, that session is ended and false is
            // returned; the caller has to call again to open its own.
            if (_editOwner != null)
            {
                HideEditor(_editOwner);
                return false;
            }
            if (MultiValueEditor.IsEmptyEditor(array, field, isAdd, _uiGlobal.DbPermissions))
            {
                _uiGlobal.ShowMessage("内容は空です。", "複数値");
                return false;
            }
            _editOwner = editOwner;
            _context = context;
            _zoomHelper.SetZoom(zoom);
            _multiEditor.SetZoom(zoom);
            double fieldWidth = _layoutContent.GetFieldWidth(field);
            _multiEditor.SetDataCellWidth(fieldWidth);
            _multiEditor.UpdateDataSource(array, _uiGlobal.ValueListItemsManager, field, isAdd, true);
            _window.Title = label?.ToString() ?? "";
            _window.Owner = targetElement.FindWindow();
            // The stored width is applied only for the first layout. Afterwards it is reset to NaN
            // so the cell sizes freely and the user can resize it.
            Action layoutEndAction = delegate
            {
                _window.SetWindowLocation(targetElement);
                _multiEditor.SetDataCellWidth(double.NaN);
            };
            // A loaded window is re-measured and placed at once; on first use this waits for
            // Loaded, when the content has a size.
            if (_window.IsLoaded)
            {
                CalculateWindowSize(_window);
                layoutEndAction();
            }
            else
            {
                _window.Loaded += delegate
                {
                    layoutEndAction();
                };
            }
            _window.Show();
            return true;
        }

        private static void CalculateWindowSize(Window window)
        {
            // Clearing explicit Width and Height while SizeToContent is Manual, then turning it
            // back on, makes the window size itself to the new content again.
            window.SetValue(FrameworkElement.MinHeightProperty, 100.0);
            window.SizeToContent = SizeToContent.Manual;
            window.ClearValue(FrameworkElement.WidthProperty);
            window.ClearValue(FrameworkElement.HeightProperty);
            window.ClearValue(FrameworkElement.MinHeightProperty);
            window.SizeToContent = SizeToContent.WidthAndHeight;
        }

        private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped while any mouse button is down, so a user drag-resize is not adjusted
            // mid-gesture.
            if (_window.IsLoaded && _window.IsVisible && System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.None)
            {
                _window.AdjustWindowSizeLocation(false, e.WidthChanged, e.HeightChanged);
            }
        }

        public bool HideEditor(IEditOwner editOwner)
        {
            // Nothing to hide counts as success; false is returned only when the editor refuses to
            // end edit mode.
            if (editOwner == null || _editOwner != editOwner)
            {
                return true;
            }
            if (!_window.IsVisible)
            {
                return true;
            }
            if (!_multiEditor.EndEditMode())
            {
                return false;
            }
            _layoutContent.SetFieldWidth(_multiEditor.Field, _multiEditor.GetDataCellWidth());
            _window.Visibility = Visibility.Hidden;
            _window.Owner = null;
            // HasEditingData is evaluated while _editOwner still matches, since it returns false
            // for any other owner.
            _editOwner.EditorClosed(this, new EditDialogClosedEventArgs(HasEditingData(_editOwner), _context));
            _editOwner = null;
            return true;
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A user close only hides the window so it can be reused; the editor stays intact.
            if (!_close)
            {
                e.Cancel = true;
                HideEditor(_editOwner);
            }
        }

        public void CloseAll()
        {
            _close = true;
            _window.Close();
        }
    }
}
