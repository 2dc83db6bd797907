// Stand-in for the Infragistics WPF data grid (a paid product that can't be had): a plain WPF control that builds
// records from DataSource, keeps the active and selected records and cells, and raises the events the program
// handles. No rendering, no theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;

namespace Infragistics.Windows.DataPresenter
{
    public static class DataPresenterCommands
    {
        private static RoutedCommand Make(string name) => new RoutedCommand(name, typeof(DataPresenterCommands));

        public static readonly RoutedCommand CellFirstInRecord = Make(nameof(CellFirstInRecord));
        public static readonly RoutedCommand CellFirstOverall = Make(nameof(CellFirstOverall));
        public static readonly RoutedCommand CellLastInRecord = Make(nameof(CellLastInRecord));
        public static readonly RoutedCommand CellLastOverall = Make(nameof(CellLastOverall));
        public static readonly RoutedCommand DeleteSelectedDataRecords = Make(nameof(DeleteSelectedDataRecords));
        public static readonly RoutedCommand DiscardChangesToActiveRecord = Make(nameof(DiscardChangesToActiveRecord));
        public static readonly RoutedCommand EndEditModeAndAcceptChanges = Make(nameof(EndEditModeAndAcceptChanges));
        public static readonly RoutedCommand RecordFirstOverall = Make(nameof(RecordFirstOverall));
        public static readonly RoutedCommand RecordLastOverall = Make(nameof(RecordLastOverall));
        public static readonly RoutedCommand StartEditMode = Make(nameof(StartEditMode));
    }

    public abstract class DataPresenterBase : Control
    {
        private IEnumerable _dataSource;
        private Record _activeRecord;
        private Cell _activeCell;
        private FieldLayoutSettings _fieldLayoutSettings;
        private FieldSettings _fieldSettings;

        /// <summary>The commands the program executes on a grid, bound to the grid's own work.</summary>
        static DataPresenterBase()
        {
            void Bind(RoutedCommand command, Action<DataPresenterBase> work)
                => CommandManager.RegisterClassCommandBinding(typeof(DataPresenterBase), new CommandBinding(command, (sender, e) => work((DataPresenterBase)sender)));
            Bind(DataPresenterCommands.EndEditModeAndAcceptChanges, g => g.EndEditModeAndAcceptChanges());
            Bind(DataPresenterCommands.StartEditMode, g => { if (g.ActiveCell != null) g.StartEditMode(g.ActiveCell); });
            Bind(DataPresenterCommands.DiscardChangesToActiveRecord, g => g.EndEditModeAndDiscardChanges());
            Bind(DataPresenterCommands.DeleteSelectedDataRecords, g => g.DeleteRecords(g.SelectedItems.Records.OfType<DataRecord>().ToList()));
            Bind(DataPresenterCommands.RecordFirstOverall, g => g.ActiveRecord = g.ViewableRecords.FirstOrDefault() ?? g.ActiveRecord);
            Bind(DataPresenterCommands.RecordLastOverall, g => g.ActiveRecord = g.ViewableRecords.LastOrDefault() ?? g.ActiveRecord);
            Bind(DataPresenterCommands.CellFirstInRecord, g => g.ActiveCell = EdgeCell(g.ActiveRecord, true) ?? g.ActiveCell);
            Bind(DataPresenterCommands.CellLastInRecord, g => g.ActiveCell = EdgeCell(g.ActiveRecord, false) ?? g.ActiveCell);
            Bind(DataPresenterCommands.CellFirstOverall, g => g.ActiveCell = EdgeCell(g.ViewableRecords.FirstOrDefault(r => r is DataRecord), true) ?? g.ActiveCell);
            Bind(DataPresenterCommands.CellLastOverall, g => g.ActiveCell = EdgeCell(g.ViewableRecords.LastOrDefault(r => r is DataRecord), false) ?? g.ActiveCell);
        }

        private static Cell EdgeCell(Record record, bool first)
        {
            var cells = (record as DataRecord)?.Cells.Where(c => c.Field.Visibility == Visibility.Visible).ToList();
            return first ? cells?.FirstOrDefault() : cells?.LastOrDefault();
        }

        protected DataPresenterBase()
        {
            ScrollInfo = new ScrollContentPresenter();
        }

        public FieldLayoutCollection FieldLayouts { get; } = new FieldLayoutCollection();
        public FieldLayoutSettings FieldLayoutSettings { get => _fieldLayoutSettings ?? (_fieldLayoutSettings = new FieldLayoutSettings()); set => _fieldLayoutSettings = value; }
        public FieldSettings FieldSettings { get => _fieldSettings ?? (_fieldSettings = new FieldSettings()); set => _fieldSettings = value; }
        public RecordCollection Records { get; } = new RecordCollection();
        public RecordManager RecordManager { get; private set; }
        public SelectedItemHolder SelectedItems { get; } = new SelectedItemHolder();
        public IScrollInfo ScrollInfo { get; }
        internal Cell EditingCell { get; set; }

        public ViewableRecordCollection ViewableRecords
            => new ViewableRecordCollection(Records.Where(r => r.Visibility == Visibility.Visible && !(r is DataRecord d && d.IsFilteredOut)).ToList());

        /// <summary>
        /// These are plain CLR events, so Handled set by one handler does not stop the others,
        /// unlike the routed events of Infragistics.
        /// </summary>
        public event EventHandler<CellChangedEventArgs> CellChanged;
        public event EventHandler<CellsInViewChangedEventArgs> CellsInViewChanged;
        public event EventHandler<EditModeEndingEventArgs> EditModeEnding;
        public event EventHandler<EditModeStartedEventArgs> EditModeStarted;
        public event EventHandler<EditModeStartingEventArgs> EditModeStarting;
        public event EventHandler<FieldLayoutInitializedEventArgs> FieldLayoutInitialized;
        public event EventHandler<FieldPositionChangingEventArgs> FieldPositionChanging;
        public event EventHandler<InitializeCellValuePresenterEventArgs> InitializeCellValuePresenter;
        public event EventHandler<InitializeRecordEventArgs> InitializeRecord;
        public event EventHandler<RecordActivatedEventArgs> RecordActivated;
        public event EventHandler<RecordAddedEventArgs> RecordAdded;
        public event EventHandler<RecordCollapsedEventArgs> RecordCollapsed;
        public event EventHandler<RecordExpandedEventArgs> RecordExpanded;
        public event EventHandler<RecordExpandingEventArgs> RecordExpanding;
        public event EventHandler<RecordsDeletingEventArgs> RecordsDeleting;
        public event EventHandler<SelectedItemsChangedEventArgs> SelectedItemsChanged;
        public event EventHandler<SelectedItemsChangingEventArgs> SelectedItemsChanging;
        public event EventHandler<SortedEventArgs> Sorted;
        public event EventHandler<SortingEventArgs> Sorting;
        public event EventHandler<RecordActivatedEventArgs> RecordActivatedDirect;
        public event EventHandler<RecordDeactivatingEventArgs> RecordDeactivatingDirect;
        public event EventHandler<CellActivatedEventArgs> CellActivatedDirect;
        public event EventHandler<CellDeactivatingEventArgs> CellDeactivatingDirect;
        public event EventHandler<InitializeRecordEventArgs> InitializeRecordDirect;

        public IEnumerable DataSource
        {
            get => _dataSource;
            set
            {
                if (_dataSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= SourceChanged;
                _dataSource = value;
                if (_dataSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += SourceChanged;
                BuildRecords(false);
            }
        }

        public Record ActiveRecord
        {
            get => _activeRecord;
            set
            {
                if (_activeRecord == value)
                    return;
                if (_activeRecord != null)
                {
                    var deactivating = new RecordDeactivatingEventArgs(_activeRecord);
                    RecordDeactivatingDirect?.Invoke(this, deactivating);
                    if (deactivating.Cancel)
                        return;
                }
                _activeRecord = value;
                if (_activeCell != null && _activeCell.Record != value)
                    ActiveCell = null;
                if (value != null)
                {
                    var args = new RecordActivatedEventArgs(value);
                    RecordActivated?.Invoke(this, args);
                    RecordActivatedDirect?.Invoke(this, args);
                }
            }
        }

        public Cell ActiveCell
        {
            get => _activeCell;
            set
            {
                if (_activeCell == value)
                    return;
                if (_activeCell != null)
                {
                    var deactivating = new CellDeactivatingEventArgs(_activeCell);
                    CellDeactivatingDirect?.Invoke(this, deactivating);
                    if (deactivating.Cancel)
                        return;
                }
                _activeCell = value;
                if (value != null)
                {
                    ActiveRecord = value.Record;
                    CellActivatedDirect?.Invoke(this, new CellActivatedEventArgs(value));
                }
            }
        }

        public object ActiveDataItem
        {
            get => (ActiveRecord as DataRecord)?.DataItem;
            set => ActiveRecord = GetRecordFromDataItem(value, true);
        }

        public DataRecord GetRecordFromDataItem(object dataItem, bool recursive)
        {
            foreach (var record in Records.OfType<DataRecord>())
            {
                if (Equals(record.DataItem, dataItem))
                    return record;
                var found = recursive ? record.ChildRecords.GetDataRecordFromDataItem(dataItem, true) : null;
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Leaves edit mode; the stand-in writes edits straight to the data item, so no earlier value comes back.</summary>
        public void EndEditModeAndDiscardChanges() => EndEditMode(false, true);

        /// <summary>Leaves edit mode keeping the edited value, unless EditModeEnding cancels.</summary>
        private void EndEditModeAndAcceptChanges() => EndEditMode(true, false);

        private void EndEditMode(bool acceptChanges, bool force)
        {
            var cell = EditingCell;
            if (cell == null)
                return;
            // The editor is always null in this stub, unlike Infragistics, which passes the cell's
            // editor; the same holds for EditModeStarted.
            var args = new EditModeEndingEventArgs(cell, null, acceptChanges, force);
            EditModeEnding?.Invoke(this, args);
            if (force || !args.Cancel)
                EditingCell = null;
        }

        /// <summary>Starts editing the cell unless EditModeStarting cancels; true when it is in edit mode.</summary>
        public bool StartEditMode(Cell cell)
        {
            var starting = new EditModeStartingEventArgs(cell);
            EditModeStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return false;
            ActiveCell = cell;
            EditingCell = cell;
            EditModeStarted?.Invoke(this, new EditModeStartedEventArgs(cell, null));
            return true;
        }

        /// <summary>Raises RecordsDeleting, then removes the records' items from their source lists.</summary>
        public bool DeleteRecords(IList<DataRecord> records)
        {
            var args = new RecordsDeletingEventArgs(new ReadOnlyCollection<Record>(records.Cast<Record>().ToList()));
            RecordsDeleting?.Invoke(this, args);
            if (args.Cancel)
                return false;
            foreach (var record in records)
                (record.RecordManager?.SourceItems as IList)?.Remove(record.DataItem);
            return true;
        }

        public void RaiseCellChanged(Cell cell, ValueEditor editor) => CellChanged?.Invoke(this, new CellChangedEventArgs(cell, editor));

        public bool RaiseSorting(FieldLayout fieldLayout)
        {
            var args = new SortingEventArgs();
            Sorting?.Invoke(this, args);
            if (args.Cancel)
                return false;
            // Sorted follows at once and no record is reordered, unlike Infragistics, which sorts
            // the records between Sorting and Sorted.
            Sorted?.Invoke(this, new SortedEventArgs(fieldLayout));
            return true;
        }

        public bool RaiseFieldPositionChanging(Field field, FieldPositionChangeReason reason)
        {
            var args = new FieldPositionChangingEventArgs(field, reason);
            FieldPositionChanging?.Invoke(this, args);
            return !args.Cancel;
        }

        public void RaiseInitializeCellValuePresenter(CellValuePresenter presenter, bool isNew)
            => InitializeCellValuePresenter?.Invoke(this, new InitializeCellValuePresenterEventArgs(presenter, isNew));

        public void RaiseCellsInViewChanged() => CellsInViewChanged?.Invoke(this, new CellsInViewChangedEventArgs(GetCellsInViewCore()));

        internal List<VisibleDataBlock> GetCellsInViewCore()
            => new List<VisibleDataBlock> { new VisibleDataBlock(ViewableRecords.ToList(), FieldLayouts.SelectMany(l => l.Fields).Where(f => f.Visibility == Visibility.Visible).ToList()) };

        internal bool RaiseRecordExpanding(Record record)
        {
            var args = new RecordExpandingEventArgs(record);
            RecordExpanding?.Invoke(this, args);
            return !args.Cancel;
        }

        internal void RaiseExpansion(Record record, bool expanded)
        {
            if (expanded)
                RecordExpanded?.Invoke(this, new RecordExpandedEventArgs(record));
            else
                RecordCollapsed?.Invoke(this, new RecordCollapsedEventArgs(record));
        }

        internal void RaiseRecordAdded(DataRecord record) => RecordAdded?.Invoke(this, new RecordAddedEventArgs(record));

        /// <summary>Changes the selected records, raising SelectedItemsChanging (cancellable) and SelectedItemsChanged.</summary>
        public bool SelectRecords(IEnumerable<Record> records)
        {
            var newSelection = new SelectedItemHolder();
            newSelection.Records.AddRange(records);
            var changing = new SelectedItemsChangingEventArgs(newSelection);
            SelectedItemsChanging?.Invoke(this, changing);
            if (changing.Cancel)
                return false;
            SelectedItems.Records.Clear();
            SelectedItems.Records.AddRange(newSelection.Records);
            SelectedItemsChanged?.Invoke(this, new SelectedItemsChangedEventArgs(typeof(Record)));
            return true;
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) => BuildRecords(true);

        private FieldLayout DefaultFieldLayout(object item)
        {
            var layout = FieldLayouts.FirstOrDefault(l => l.ParentFieldName == null);
            if (layout == null)
            {
                layout = new FieldLayout();
                FieldLayouts.Add(layout);
            }
            if (!layout.IsInitialized)
            {
                layout.IsInitialized = true;
                var settings = layout.Settings.AutoGenerateFields ?? FieldLayoutSettings.AutoGenerateFields ?? true;
                if (settings && layout.Fields.Count == 0 && item != null)
                {
                    foreach (var property in TypeDescriptor.GetProperties(item).Cast<PropertyDescriptor>())
                        layout.Fields.Add(new Field(property.Name) { DataType = property.PropertyType });
                }
                FieldLayoutInitialized?.Invoke(this, new FieldLayoutInitializedEventArgs(layout));
            }
            return layout;
        }

        private void BuildRecords(bool reInitialize)
        {
            var old = Records.OfType<DataRecord>().ToDictionary(r => r.DataItem ?? new object());
            var active = (ActiveRecord as DataRecord)?.DataItem;
            Records.Clear();
            SelectedItems.Records.Clear();
            _activeRecord = null;
            _activeCell = null;
            if (_dataSource == null)
            {
                RecordManager = null;
                return;
            }
            RecordManager = new RecordManager(this, _dataSource);
            var items = _dataSource.Cast<object>().ToList();
            var layout = DefaultFieldLayout(items.FirstOrDefault());
            foreach (var item in items)
            {
                var existed = item != null && old.TryGetValue(item, out _);
                var record = new DataRecord(this, layout, null, RecordManager, item, false);
                Records.Add(record);
                var args = new InitializeRecordEventArgs(record, reInitialize && existed);
                InitializeRecord?.Invoke(this, args);
                InitializeRecordDirect?.Invoke(this, args);
            }
            if (FieldLayoutSettings.AllowAddNew == true || layout.Settings.AllowAddNew == true)
            {
                var itemType = _dataSource.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
                var newItem = itemType != null && !itemType.IsAbstract && itemType.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(itemType) : null;
                RecordManager.CurrentAddRecord = new DataRecord(this, layout, null, RecordManager, newItem, true);
            }
            if (active != null)
                _activeRecord = GetRecordFromDataItem(active, false);
        }
    }

    public class XamDataGrid : DataPresenterBase
    {
        public bool? AutoFit { get; set; }
        public CellContainerGenerationMode CellContainerGenerationMode { get; set; }
        public ItemContainerGenerationMode RecordContainerGenerationMode { get; set; }
        public GroupByAreaLocation GroupByAreaLocation { get; set; }
        public bool IsUndoEnabled { get; set; }
        public ScrollingMode ScrollingMode { get; set; }
        public object ReportView { get; set; }
        public GridViewSettings ViewSettings { get; } = new GridViewSettings();

        public List<VisibleDataBlock> GetCellsInView() => GetCellsInViewCore();

        /// <summary>
        /// This only checks for null and scrolls nothing, unlike Infragistics, which scrolls the
        /// record into view.
        /// </summary>
        public bool BringRecordIntoView(Record record) => record != null;

        /// <summary>
        /// As with records, no scrolling happens; Infragistics scrolls the cell into view.
        /// </summary>
        public bool BringCellIntoView(Cell cell) => cell != null;

        /// <summary>
        /// Empty body: this stub keeps no undo history, while Infragistics clears its undo stack
        /// here.
        /// </summary>
        public void ClearUndoHistory() { }
    }

    public abstract class DataItemPresenter : ContentControl
    {
        public Field Field { get; protected set; }
        public DataRecord Record { get; protected set; }
    }

    public class CellValuePresenter : DataItemPresenter
    {
        private static readonly ConditionalWeakTable<Cell, CellValuePresenter> Presenters = new ConditionalWeakTable<Cell, CellValuePresenter>();

        public CellValuePresenter() { }

        private CellValuePresenter(Cell cell)
        {
            Cell = cell;
            Field = cell.Field;
            Record = cell.Record;
        }

        public Cell Cell { get; }
        public DataPresenterBase DataPresenter => Record?.DataPresenter;
        public ValueEditor Editor { get; set; }
        public bool IsActive { get => Cell?.IsActive == true; set { if (Cell != null) Cell.IsActive = value; } }
        public bool IsInEditMode => Cell?.IsInEditMode == true;
        public object Value { get => Cell?.Value; set { if (Cell != null) Cell.Value = value; } }
        public Brush BackgroundFieldSelected { get; set; }
        public Brush BorderFieldSelectedBrush { get; set; }

        public static CellValuePresenter FromCell(Cell cell) => cell == null ? null : Presenters.GetValue(cell, c => new CellValuePresenter(c));
    }

    public class DataRecordCellArea : Control { }

    public class RecordPresenter : ContentControl
    {
        private static readonly ConditionalWeakTable<Record, RecordPresenter> Presenters = new ConditionalWeakTable<Record, RecordPresenter>();

        public Record Record { get; private set; }

        public static RecordPresenter FromRecord(Record record)
            => record == null ? null : Presenters.GetValue(record, r => r is DataRecord ? new DataRecordPresenter { Record = r } : new RecordPresenter { Record = r });
    }

    public class DataRecordPresenter : RecordPresenter
    {
        public RecordManager GetRecordManager() => Record?.RecordManager;
        public bool IsHeaderRecord => false;
    }

    public class RecordSelector : Control { }

    public class HeaderLabelArea : Control
    {
        public FieldLayout FieldLayout { get; set; }
    }

    public class LabelPresenter : ContentControl
    {
        public Field Field { get; set; }
    }

    public class RecordListControl : ItemsControl { }

    public class CardPanel : Panel { }
}
