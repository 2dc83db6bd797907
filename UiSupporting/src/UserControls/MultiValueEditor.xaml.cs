/*
 * Edits a field that holds several values by showing them as rows in an editable one-column grid
 * and handing back the edited values as an array. UpdateDataSource builds a typed binding list
 * from the incoming array, sets add and delete rights from field and permission checks, and binds
 * the list to the grid. The grid's field layout event then sets up the value column and an
 * optional function button column from the same field. Grid edit, delete and text input events go
 * through one path that sets a changed flag and raises CellChanged, while edit-end validation
 * messages are raised through ErrorOccurred. GetDataArray reads the bound list back into an array
 * of the field's cell type, leaving out nulls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Permissions;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using InfoBase;
using UiSupporting.DataGrid;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;
using UiSupporting.ValueList;
using FieldLayout = Infragistics.Windows.DataPresenter.FieldLayout;
using MessageBox = System.Windows.MessageBox;
using ListChangedEventArgs = System.ComponentModel.ListChangedEventArgs;
using ListChangedEventHandler = System.ComponentModel.ListChangedEventHandler;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// MultiValueEditor.xaml の相互作用ロジック
    /// </summary>
    public partial class MultiValueEditor : UserControl
    {
        /// <summary>
        /// Size and position of a row, returned by GetRowHeight: Length is the row height and
        /// Offset is the row's top edge measured from the grid.
        /// </summary>
        public class Dimension
        {
            public double Length { get; set; }
            public double Offset { get; set; }
        }
        /// <summary>
        /// Returned by GetRowHeight when the grid has neither a data record nor an add record to
        /// measure.
        /// </summary>
        private static readonly Dimension DefaultRowHeight = new Dimension {Length = 22, Offset = 2};

        /// <summary>
        /// Index of the value column in the field layout; a function button column, when present,
        /// is added after it.
        /// </summary>
        private const int DataCellFieldIndex = 0;

        public Infragistics.Windows.DataPresenter.XamDataGrid GetDataGrid()
        {
            return DataGrid;
        }

        private readonly UiGlobal _uiGlobal;

        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        /// <summary>
        /// Fixed at construction; when true, every UpdateDataSource call also sets or clears the
        /// read-only property on the grid.
        /// </summary>
        private readonly bool _setBackground;

        private readonly RecordControlPopup _recordControlPopup;
        /// <summary>
        /// Recreated on every UpdateDataSource call; DataGridFieldLayoutInitialized uses it, so it
        /// must exist before a new data source is bound.
        /// </summary>
        private DataGridFieldManager _dataGridFieldManager;
        private IField _dbField;
        /// <summary>
        /// Schema age stored at the last bind; ShouldRemakeFieldLayout compares against it.
        /// </summary>
        private long _schemaDynamicAge;
        /// <summary>
        /// Set by any edit, delete or external value drop, and reset when a new data source is
        /// bound; HasEditingData reports it.
        /// </summary>
        private bool _hasCellChanged;
        /// <summary>
        /// Rights of the field alone; add and delete rights also depend on table permissions and
        /// are applied separately in SetupDataGrid.
        /// </summary>
        private bool _isReadOnly;

        public IField Field => _dbField;
        public bool IsReadOnly => _isReadOnly;

        public MultiValueEditor(UiGlobal uiGlobal, bool setBackground = false)
        {
            // In the designer no UiGlobal is available, so all grid and popup setup is skipped.
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            _uiGlobal = uiGlobal;
            _setBackground = setBackground;

            DataGrid.SetupDataGrid(DataGridSettingMode.Edit);
            DataGrid.AutoFit = true;
            DataGrid.IsUndoEnabled = true;
            DataGrid.FieldLayoutSettings.AutoGenerateFields = true;
            DataGrid.FieldLayoutInitialized += DataGridFieldLayoutInitialized;
            DataGrid.CellChanged += DataGridCellChanged;
            DataGrid.PreviewTextInput += DataGridPreviewTextInput;
            DataGrid.EditModeStarted += DataGridEditModeStarted;
            DataGrid.EditModeEnding += DataGridEditModeEnding;
            DataGrid.RecordsDeleting += DataGridRecordsDeleting;

            // The hover popup only offers delete here; its open button is hidden and its delete
            // click goes to RecordSelectorPopupDeleteClick.
            _recordControlPopup = new RecordControlPopup(DataGrid, uiGlobal.HoverPopupKeyState, true);
            _recordControlPopup.OpenButton.Visibility = Visibility.Collapsed;
            _recordControlPopup.DeleteButton.Click += RecordSelectorPopupDeleteClick;
        }

        public void SetZoom(int zoom)
        {
            _recordControlPopup.SetZoom(zoom);
        }

        /// <summary>
        /// Tells a caller whether the editor would show nothing the user can act on, which is when
        /// it has no values and no edits are allowed. Example: a null or empty array on a read-only
        /// field gives true; any array with one or more items gives false, whatever the rights.
        /// </summary>
        public static bool IsEmptyEditor(Array array, IField field, bool isAdd, DbPermissionsHolder dbPermissions)
        {
            if ((array?.Length ?? 0) > 0)
                return false;

            // Both the field rule and the table's add or change permission must allow edits; if
            // either one forbids them, an empty array counts as empty.
            var canChange = field.IsReadOnly(isAdd, dbPermissions) == false
                           && dbPermissions.IsRecordEditable(isAdd 
                                                                 ? EditPermissionType.Add 
                                                                 : EditPermissionType.Change, 
                                                             field.GetTable().Id);
            return canChange == false;
        }

        /// <summary>
        /// Rebinds the grid to a new value array for the given field and applies read-only and
        /// add/delete rights; pass setFocus to activate the first cell once the grid has loaded.
        /// </summary>
        public void UpdateDataSource(Array array, ValueListItemsManager valueListItemsManager, 
                                     IField field, bool isAdd, bool setFocus = false)
        {
            // Must run before _dbField and _schemaDynamicAge are overwritten below, because it
            // compares the new field with the stored one.
            var remakeFieldLayout = ShouldRemakeFieldLayout(field);
            _dataGridFieldManager = new DataGridFieldManager(valueListItemsManager, null, null, null);
            _dbField = field;
            // Schema age is read under the database access lock and kept for the next
            // ShouldRemakeFieldLayout check.
            using (_uiGlobal.Db.BeginAccessLock())
            {
                _schemaDynamicAge = field.GetTable().GetSchemaDynamicAge();
            }
            _isReadOnly = field.IsReadOnly(isAdd, DbPermissions);
            var canChange = DbPermissions.IsRecordEditable(isAdd 
                                                               ? EditPermissionType.Add 
                                                               : EditPermissionType.Change, 
                                                          field.GetTable().Id);
            // Add and delete are allowed only when the field is writable and the table permits add
            // or change for this mode.
            SetupDataGrid(DataGrid.FieldLayoutSettings, !_isReadOnly && canChange);
            if (_setBackground)
                SetBackground(_isReadOnly);

            // Pending edits in the old source are dropped before it is replaced, and undo history
            // is cleared so undo cannot reach rows of the previous source.
            if (_isReadOnly==false)
                DataGridUtility.EndEditModeAndDiscardChanges(DataGrid);
            DataGrid.ClearUndoHistory();
            // Clearing the layouts makes the grid generate them again, which raises
            // DataGridFieldLayoutInitialized for the new field.
            if (remakeFieldLayout)
                DataGrid.FieldLayouts.Clear();
            
            DataGrid.DataSource = GetDataSource(array, field);
            // Reset after the new source is bound so that filling the new list does not count as a
            // user change.
            _hasCellChanged = false;
            var dataField = GetDataField();
            // When the layout is reused, DataGridFieldLayoutInitialized does not run again, so the
            // read-only state is applied to the existing value column here.
            if (dataField != null)
                dataField.IsReadOnly = _isReadOnly;
            
            // Deferred to Loaded priority so the grid has created its records before the first
            // cell is activated.
            if (setFocus)
                Dispatcher.BeginInvoke(new Action(ActiveFirstCell), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SetupDataGrid(FieldLayoutSettings layoutSettings, bool canChange)
        {
            if (canChange)
            {
                // The add row is kept fixed at the top of the grid whenever adding is allowed.
                layoutSettings.AddNewRecordLocation = AddNewRecordLocation.OnTopInFixedAddRecordArea;
                layoutSettings.AllowAddNew = true;
                layoutSettings.AllowDelete = true;
                _recordControlPopup.DeleteButton.Visibility = Visibility.Visible;
            }
            else
            {
                layoutSettings.AllowAddNew = false;
                layoutSettings.AllowDelete = false;
                _recordControlPopup.DeleteButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ClearValue rather than setting false lets the property go back to its default or
        /// inherited value when the field is writable.
        /// </summary>
        private void SetBackground(bool isReadOnly)
        {
            if (isReadOnly)
                DataGrid.SetValue(System.Windows.Controls.Primitives.TextBoxBase.IsReadOnlyProperty, true);
            else
                DataGrid.ClearValue(System.Windows.Controls.Primitives.TextBoxBase.IsReadOnlyProperty);
        }

        /// <summary>
        /// True when another field is passed or the schema age differs from the stored one; the
        /// layout is then rebuilt for the new column set.
        /// </summary>
        private bool ShouldRemakeFieldLayout(IField field)
        {
            return field != _dbField || field.GetSchema().Age != _schemaDynamicAge;
        }

        /// <summary>
        /// Counts both an uncommitted edit in the active cell and any change already recorded
        /// through InvokeCellChanged since the last bind.
        /// </summary>
        public bool HasEditingData()
        {
            var activeCell = DataGrid.ActiveCell;
            if (activeCell?.IsDataChanged ?? false)
                return true;
            return _hasCellChanged;
        }

        public bool EndEditMode()
        {
            return DataGridHelper.EndEditMode(DataGrid);
        }

        public bool HasError()
        {
            return false;
        }

        /// <summary>
        /// Returns the rendered width of the first visible value cell that has a positive width, or
        /// NaN if none is laid out yet.
        /// </summary>
        public double GetDataCellWidth()
        {
            foreach (DataRecord re in DataGrid.ViewableRecords.OfType<DataRecord>())
            {
                var width = CellValuePresenter.FromCell(re.Cells[DataCellFieldIndex])?.ActualWidth;
                // width is nullable here; a missing presenter gives null, which compares as false
                // and skips the record.
                if (width > 0 == true)
                    return width.Value;
            }

            return double.NaN;
        }

        /// <summary>
        /// Remembered so a width set before the layout exists can still be applied in
        /// DataGridFieldLayoutInitialized.
        /// </summary>
        private double _dataCellWidth = double.NaN;

        /// <summary>
        /// A width of zero, a negative value or NaN removes the fixed width instead of setting one.
        /// </summary>
        public void SetDataCellWidth(double width)
        {
            _dataCellWidth = width;
            var uiField = GetDataField();
            if (uiField == null)
                return;
            SetFixWidth(uiField, width);
        }

        /// <summary>
        /// Returns the value column of the first layout, or null when no layout has been generated
        /// yet.
        /// </summary>
        private Infragistics.Windows.DataPresenter.Field GetDataField()
        {
            var fl = DataGrid.FieldLayouts.FirstOrDefault();
            if (fl == null)
                return null;
            return fl.Fields[0];
        }

        /// <summary>
        /// Fixes the cell width by setting min and max to the same value; clearing both restores
        /// automatic sizing.
        /// </summary>
        private static void SetFixWidth(Infragistics.Windows.DataPresenter.Field uiField, double width)
        {
            var settings = uiField.Settings;
            if (width > 0)
            {
                settings.CellMinWidth = width;
                settings.CellMaxWidth = width;
            }
            else
            {
                settings.ClearValue(FieldSettings.CellMinWidthProperty);
                settings.ClearValue(FieldSettings.CellMaxWidthProperty);
            }
        }

        /// <summary>
        /// Measures the first data record, or the add record when the list is empty. Returns null
        /// when that record has no rendered presenter or its height is not yet positive, so callers
        /// must handle null separately from the default.
        /// </summary>
        public Dimension GetRowHeight()
        {
            var record = DataGrid.Records.Count>0 
                             ? DataGrid.Records[0] 
                             : DataGrid.RecordManager.CurrentAddRecord;
            if (record == null)
                return DefaultRowHeight;

            var presenter = RecordPresenter.FromRecord(record);
            var rowHeight= presenter?.ActualHeight ?? 0;
            if (rowHeight <= 0)
                return null;
            // The offset is the row's top-left corner translated into grid coordinates, so Offset
            // is its vertical distance from the grid's top.
            var offset = presenter.TranslatePoint(new Point(0, 0), DataGrid);
            return new Dimension {Length = rowHeight, Offset = offset.Y};
        }

        /// <summary>
        /// Runs each time the grid generates a layout, so the value column is configured from the
        /// current field and rights.
        /// </summary>
        private void DataGridFieldLayoutInitialized(object sender, 
                                                    FieldLayoutInitializedEventArgs e)
        {
            var fields = e.FieldLayout.Fields;
            var dataField = fields[0];
            dataField.IsReadOnly = _isReadOnly;

            // Column setup comes from the field manager built in UpdateDataSource, using the field
            // passed there.
            _dataGridFieldManager.SetupNonRecordIdSingleField(
                                 dataField, DataCellFieldIndex, _dbField);
            // Reapplies a width set earlier through SetDataCellWidth; NaN fails the test and
            // leaves automatic sizing.
            if (_dataCellWidth > 0)
                SetFixWidth(dataField, _dataCellWidth);

            // A function button column is added only when the field has a button type and a
            // matching template resource is found.
            var fb = GetFunctionButtonField(_dbField.FunctionButton);
            if (fb != null)
            {
                // The button column is left out of tab navigation in both normal rows and the add
                // row.
                fb.IsTabStop = false;
                fb.IsTabStopInAddRecord = false;
                fields.Add(fb);
            }
        }

        /// <summary>
        /// Builds a fixed 28-wide, non-editable template column for the button, looking up a
        /// resource named after the enum value followed by ButtonFieldTemplate; returns null for
        /// None or a missing template.
        /// </summary>
        private Infragistics.Windows.DataPresenter.Field 
            GetFunctionButtonField(FunctionButtonType buttonType)
        {
            if (buttonType == FunctionButtonType.None)
                return null;
            
            var template = 
                    TryFindResource($"{buttonType}ButtonFieldTemplate") as DataTemplate;

            if (template == null)
                return null;
            var fb = new TemplateField
                     {
                         DisplayTemplate = template,
                         AllowEdit = false,
                         Settings =
                         {
                             CellMinWidth = 28,
                             CellMaxWidth = 28,
                             CellMinHeight = 24
                         }
                     };
            return fb;
        }

        /// <summary>
        /// Reads the value of the active record and runs the field's function on it; null values
        /// and values that are not strings are ignored.
        /// </summary>
        private void FunctionFieldButtonClick(object sender, RoutedEventArgs e)
        {
            var record = DataGrid.ActiveRecord;
            var v = DataGridUtility.GetDataItem<IDataRow>(record)?.GetValue();
            if (v == null)
                return;
            
            if (v is string str)
                FunctionButtonPopup.RunFunction(_dbField.FunctionButton, str, _uiGlobal);
        }

        private void DataGridCellChanged(object sender, CellChangedEventArgs e)
        {
            CellEditing(e, e.Cell);
        }

        private void DataGridPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            CellEditing(e, DataGrid.ActiveCell);
        }

        /// <summary>
        /// Shared by committed cell changes and typed text so both mark the editor as changed.
        /// </summary>
        private void CellEditing(RoutedEventArgs args, Cell cell)
        {
            // Changes raised while the grid is discarding edits are ignored, so a discard does not
            // count as a user edit.
            if (DataGridUtility.IsDiscardRunning(DataGrid))
                return;

            if (DataGridFieldManager.CanChange(cell, _dbField) == false)
                return;
            // Typing into the add row commits it at once, so the new value becomes a real row in
            // the bound list.
            if (cell.Record.IsAddRecord == true)
                DataGrid.RecordManager.CommitAddRecord();
            InvokeCellChanged(args);
        }

        private void InvokeCellChanged(RoutedEventArgs args)
        {
            _hasCellChanged = true;
            CellChanged?.Invoke(this, args);
        }

        public event EventHandler<RoutedEventArgs> CellChanged;
        public event EventHandler<MessageEventArgs> ErrorOccurred;

        /// <summary>
        /// DateTime fields get the date editor setup from DataGridHelper as soon as a cell enters
        /// edit mode.
        /// </summary>
        private void DataGridEditModeStarted(object sender, EditModeStartedEventArgs e)
        {
            if (_dbField.DataType == DataType.DateTime)
                DataGridHelper.StartDateTimeEdit(e.Editor);
        }

        /// <summary>
        /// Validates numeric and date input when an edit ends and reports any message through
        /// ErrorOccurred.
        /// </summary>
        private void DataGridEditModeEnding(object sender, EditModeEndingEventArgs e)
        {
            // Cancelled or forced edit ends are not validated.
            if (e.AcceptChanges == false)
                return;
            if (e.Force)
                return;

            var cell = e.Cell;
            string message;
            // The check uses the grid column's type, which is nullable because ConvertType wraps
            // value types; other types get no validation here.
            if (cell.Field.DataType == typeof(double?))
            {
                message = DataGridHelper.NumberEditEnding(e, _dbField);
            }
            else if (cell.Field.DataType == typeof(DateTime?))
            {
                message = DataGridHelper.DateTimeEditEnding(e);
            }
            else
                message = null;

            if (message != null)
                ErrorOccurred?.Invoke(this, new MessageEventArgs(message));
        }

        /// <summary>
        /// Deletion needs no confirmation prompt and can be undone, since the grid keeps undo
        /// enabled and this strategy is given the deleted records.
        /// </summary>
        private void DataGridRecordsDeleting(object sender, RecordsDeletingEventArgs e)
        {
            e.UndeleteStrategy = 
                new BasicUndeleteRecordsStrategy(e.Records);
            e.DisplayPromptMessage = false;

            InvokeCellChanged(e);
        }

        private void RecordSelectorPopupDeleteClick(object sender, RoutedEventArgs e)
        {
            DeleteRecordsFromPopup();
            Keyboard.Focus(DataGrid);
        }

        /// <summary>
        /// Deletes the record the popup is showing, then reopens the popup over the record that
        /// becomes active.
        /// </summary>
        private void DeleteRecordsFromPopup()
        {
            var record = _recordControlPopup.GetTargetRecord();
            if (record == null)
                return;

            // If the target is not selected, the selection is reset to only that record so the
            // delete command removes it and nothing else.
            if (record.IsSelected == false)
            {
                DataGrid.SelectedItems.Records.Clear();
                record.IsSelected = true;
                record.IsActive = true;
            }

            DataPresenterCommands
                    .DeleteSelectedDataRecords.Execute(null, DataGrid);

            // Runs at Loaded priority, after the grid has updated for the deletion; the add row
            // and records without a presenter get no popup.
            Action action = () =>
            {
                var activeRecord = DataGrid.ActiveRecord as DataRecord;
                if (activeRecord == null || activeRecord.IsAddRecord)
                    return;

                var presenter = RecordPresenter.FromRecord(activeRecord);
                if (presenter == null)
                    return;
                _recordControlPopup.OpenFor(presenter);
            };
            Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Returns the values without nulls, or null when the grid is unbound or no values remain.
        /// </summary>
        public System.Array GetDataArray()
        {
            return GetDataTable()?.ToArray(true);
        }

        private IDataTable GetDataTable()
        {
            return DataGrid.DataSource as IDataTable;
        }

        /// <summary>
        /// Non-generic view of DataTable&lt;T&gt;, so the editor can work with a list whose element
        /// type is chosen at runtime.
        /// </summary>
        private interface IDataTable : IList
        {
            IField Field { get; set; }
            object GetValue(int index);
            void SetValue(int index, object value);
            void AddValue(object value);
            System.Array ToArray(bool removeNull);
        }

        /// <summary>
        /// Binding list of rows for one value type. Each added row, including rows created by the
        /// grid's add row, is given the table's Field, which its value setter needs for
        /// normalization.
        /// </summary>
        private class DataTable<T> : BindingList<DataRow<T>>, IDataTable
        {
            public IField Field { get; set; }

            public DataTable()
            {
                // BindingList raises ItemAdded for Add and for new rows from the grid, so this one
                // handler covers both paths.
                ListChanged += (sender, args) =>
                {
                    if (args.ListChangedType == ListChangedType.ItemAdded)
                        this[args.NewIndex].SetField(Field);
                };
            }

            public object GetValue(int index)
            {
                return this[index].Value;
            }

            public void SetValue(int index, object value)
            {
                this[index].Value = (T) value;
            }

            /// <summary>
            /// The value is cast to T in the row constructor, so it must already be of type T or
            /// null.
            /// </summary>
            public void AddValue(object value)
            {
                DataRow<T> rec = new DataRow<T>(value);
                Add(rec);
            }

            /// <summary>
            /// An empty result becomes null, so callers cannot tell an empty list from no data.
            /// </summary>
            public System.Array ToArray(bool removeNull)
            {
                var array = GetValueArray(removeNull);
                return array.Length == 0 ? null : array;
            }

            /// <summary>
            /// Collects row values and, when T differs from the field's cell type, copies them into
            /// an array of the cell type. Example: for an int cell type, T is int?, so the int?[]
            /// values are copied one by one into a new int[].
            /// </summary>
            private System.Array GetValueArray(bool removeNull)
            {
                var cellType = Field.GetCellType();
                var valueArray = (removeNull 
                                       ? this.Where(r => r.Value != null) 
                                       : (IEnumerable<DataRow<T>>) this).Select(r => r.Value).ToArray();

                // The copy is skipped when T already equals the cell type, as with reference
                // types, enums and nullable cell types.
                if (cellType == valueArray.GetType().GetElementType())
                    return valueArray;

                var destArray = System.Array.CreateInstance(cellType, valueArray.Length);
                for (var i = 0; i < valueArray.Length; i++)
                {
                    var value = valueArray.GetValue(i);
                    destArray.SetValue(value, i);
                }
                return destArray;
            }
        }

        /// <summary>
        /// Lets handlers read a row's value without knowing its type parameter.
        /// </summary>
        private interface IDataRow
        {
            object GetValue();
        }


        /// <summary>
        /// View model for one value in the grid; changes made through Value are normalized and
        /// raise property change through SetValue.
        /// </summary>
        private class DataRow<T> : AbstractViewModel, IDataRow
        {
            private IField _field;
            private T _value;

            public DataRow()
            {
            }

            /// <summary>
            /// Assigns the field directly and skips normalization, so values loaded from the
            /// incoming array are kept as given.
            /// </summary>
            public DataRow(object value)
            {
                _value = (T)value;
            }

            public T Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    // Normalization reads _field, so the row must be in a table that has set its
                    // field before Value is assigned.
                    SetValue(ref _value, NormalizeValue(value));
                }
            }

            public object GetValue()
            {
                return _value;
            }

            public void SetField(IField field )
            {
                _field = field;
            }

            /// <summary>
            /// Only ShortText fields are changed here; all other types pass through unchanged.
            /// </summary>
            private T NormalizeValue(T value)
            {
                var field = _field;

                if (field.DataType == DataType.ShortText)
                    return (T) (object) NormalizeShortText(field, value as string);

                return value;
            }

            /// <summary>
            /// When the field has no normalizing function, the string is returned as is.
            /// </summary>
            private static string NormalizeShortText(IField field, string str)
            {
                var normalize = field.GetNormalizeShortTextFunc();
                if (normalize == null)
                    return str;
                return normalize(str);
            }
        }

        /// <summary>
        /// Walks up from the drag source to a cell presenter and returns it only if it is this
        /// grid's value column; cells of the button column or another grid give null.
        /// </summary>
        public Infragistics.Windows.DataPresenter.CellValuePresenter FindEditorCell(DragEventArgs args)
        {
            var presenter = ControlUtility.GetAncestorFromType<CellValuePresenter>(args.OriginalSource as DependencyObject, false);
            if (presenter == null)
                return null;

            if (Equals(presenter.DataPresenter, DataGrid))
            {
                if (presenter.Field?.Index == DataCellFieldIndex) 
                    return presenter;
            }
            return null;
        }

        /// <summary>
        /// Does nothing while the grid is hidden.
        /// </summary>
        public void ActiveFirstCell()
        {
            if (DataGrid.IsVisible == false)
                return;
            DataGridHelper.SetFocusAndActivateCell(DataGrid, true);
        }

        /// <summary>
        /// Writes dropped data into the given cell: a single object is wrapped in a one-element
        /// array first, then the add row appends every element and an existing row takes only the
        /// first element.
        /// </summary>
        public void SetDataAndActive(object data, CellValuePresenter cellValuePresenter)
        {
            DataGrid.Focus();
            cellValuePresenter.IsActive = true;
            // Setting IsActive may not take effect, and in that case nothing is written.
            if (cellValuePresenter.IsActive == false)
                return;
            // Any pending edit on the active record is dropped before the value is written
            // directly into the bound list.
            DataPresenterCommands.DiscardChangesToActiveRecord.Execute(null, DataGrid);

            var arr = data as System.Array;
            if (arr == null && data != null)
            {
                arr = System.Array.CreateInstance(data.GetType(), 1);
                arr.SetValue(data, 0);
            }

            var dataTable = GetDataTable();
            if (dataTable == null)
            {
                // Without a bound table, a new source is built from the data, replacing the grid's
                // contents.
                DataGrid.DataSource = GetDataSource(arr, _dbField);
            }
            else
            {
                // A negative index marks the add row, which is not yet in the list. Example:
                // dropping a three-element array there appends three rows.
                var index = cellValuePresenter.Record.DataItemIndex;
                if (index < 0)
                {
                    if (arr != null)
                    {
                        foreach (var item in arr)
                        {
                            dataTable.AddValue(item);
                        }
                    }
                }
                else
                {
                    // An existing row gets the first element, or null when the array is null or
                    // empty.
                    dataTable.SetValue(index, (arr?.Length ?? 0) > 0 ? arr.GetValue(0) : null);
                }
            }
            // Marks the editor as changed even though no grid cell edit took place.
            InvokeCellChanged(new RoutedEventArgs());
        }

        /// <summary>
        /// Creates DataTable&lt;T&gt; for the field's cell type at runtime, after ConvertType, sets
        /// its field, and adds each array element as a row.
        /// </summary>
        private static IEnumerable GetDataSource(System.Array array, IField field)
        {
            var cellType = field.GetCellType();

            var tableType= typeof(DataTable<>);
            var valueType = ConvertType(cellType);
            var dataTable = (IDataTable)Activator.CreateInstance(tableType.MakeGenericType(valueType));
            dataTable.Field = field;
            if (array != null)
            {
                foreach (var v in array)
                {
                    dataTable.AddValue(v);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Makes a type able to hold null for empty cells. Example: int becomes int?, while string,
        /// an enum and int? are returned unchanged.
        /// </summary>
        private static Type ConvertType(Type type)
        {
            if (type.IsClass) return type;
            if (type.IsEnum) return type;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                return type;
            return typeof(Nullable<>).MakeGenericType(type);
        }
    }
}
