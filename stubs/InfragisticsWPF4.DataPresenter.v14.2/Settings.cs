// Stand-in for the Infragistics WPF data grid (a paid product that can't be had): field, layout and settings
// classes as plain WPF dependency objects with the members the program calls. No rendering, no theme.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Infragistics.Windows.Controls;

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Windows.DataPresenter")]

namespace Infragistics.Windows.DataPresenter
{
    public enum AddNewRecordLocation { Default, OnTop, OnTopFixed, OnBottom, OnBottomFixed, OnTopInFixedAddRecordArea }
    public enum AllowFieldFixing { Default, No, Near, Far, NearOrFar }
    public enum AllowFieldMoving { Default, No, Yes, WithinLogicalRow, WithinLogicalColumn }
    public enum AutoFitMode { Default, Always, Never, OnlyWithVisibleDefaultFieldLayout, ExtendLastField }
    public enum BindingRetentionMode { Retain, AutoRelease }
    public enum BindingType { UseNameBinding, UseAlternateBinding, Unbound }
    public enum CellBindingTarget { CellValuePresenter, Editor }
    public enum CellClickAction { Default, EnterEditModeIfAllowed, SelectCell, SelectRecord }
    public enum CellContainerGenerationMode { Virtualize, Recycle, PreLoad, LazyLoad }
    public enum DataItemUpdateTrigger { Default, OnRecordUpdate, OnCellValueChange }
    public enum DataRecordSizingMode { Default, Fixed, SizedToContentAndFixed, SizedToContentAndIndividuallySizable, IndividuallySizable }
    public enum ExpansionIndicatorDisplayMode { Default, Always, Never, CheckOnExpand, CheckOnDisplay }
    public enum FieldAutoSizeOptions { None, Label, DataCells, All }
    public enum FieldAutoSizeScope { Default, RecordsInView, ViewableRecords, AllRecords }
    public enum FieldLengthUnitType { Auto, InitialAuto, Pixel, Star }
    public enum FieldPositionChangeReason { Moved, Fixed, Unfixed, Hidden, Displayed }
    public enum FixedFieldLocation { Scrollable, FixedToNearEdge, FixedToFarEdge, NotFixed = Scrollable }
    public enum FixedFieldUIType { Default, None, ButtonAndSplitter, Button, Splitter }
    public enum FixedRecordLocation { Scrollable, FixedToTop, FixedToBottom }
    public enum GroupByAreaLocation { Default, AboveDataArea, BelowDataArea, None }
    public enum LabelClickAction { Default, Nothing, SelectField, SortByOneFieldOnly, SortByMultipleFields }
    public enum LabelLocation { Default, Hidden, InCells, SeparateHeader }
    public enum RecordSelectorLocation { Default, None, LeftOfCellArea, RightOfCellArea, AboveCellArea, BelowCellArea }
    public enum ScrollingMode { Default, Immediate, Deferred, DeferredWithScrollTips }
    public enum SortEvaluationMode { Default, Auto, Manual, UseCollectionView }
    public enum SortStatus { NotSorted, Ascending, Descending }
    public enum SelectionType { Default, None, Single, Extended, ExtendedAutoDrag, SingleAutoDrag, Range }

    public struct FieldLength
    {
        public FieldLength(double value) : this(value, FieldLengthUnitType.Pixel) { }

        public FieldLength(FieldLength other) : this(other.Value, other.UnitType) { }

        public FieldLength(double value, FieldLengthUnitType unitType)
        {
            Value = value;
            UnitType = unitType;
        }

        public double Value { get; }
        public FieldLengthUnitType UnitType { get; }
        public bool IsAuto => UnitType == FieldLengthUnitType.Auto;
        public bool IsInitialAuto => UnitType == FieldLengthUnitType.InitialAuto;
        public bool IsStar => UnitType == FieldLengthUnitType.Star;
        public bool IsPixel => UnitType == FieldLengthUnitType.Pixel;
        public bool IsAbsolute => UnitType == FieldLengthUnitType.Pixel;

        public static bool operator ==(FieldLength a, FieldLength b) => a.UnitType == b.UnitType && a.Value.Equals(b.Value);
        public static bool operator !=(FieldLength a, FieldLength b) => !(a == b);
        public override bool Equals(object obj) => obj is FieldLength other && this == other;
        public override int GetHashCode() => Value.GetHashCode() ^ (int)UnitType;

        public static FieldLength Auto => new FieldLength(1, FieldLengthUnitType.Auto);
        public static FieldLength InitialAuto => new FieldLength(1, FieldLengthUnitType.InitialAuto);
    }

    public struct FieldPosition
    {
        public FieldPosition(int column, int row, int columnSpan, int rowSpan)
        {
            Column = column;
            Row = row;
            ColumnSpan = columnSpan;
            RowSpan = rowSpan;
        }

        public int Column { get; }
        public int Row { get; }
        public int ColumnSpan { get; }
        public int RowSpan { get; }
    }

    /// <summary>
    /// Apart from CellWidth, none of these settings is read anywhere in this stub, so setting them
    /// changes nothing, unlike Infragistics, where they shape editing, sizing and clicks.
    /// </summary>
    public class FieldSettings : DependencyObject
    {
        public static readonly DependencyProperty CellMaxWidthProperty = DependencyProperty.Register(nameof(CellMaxWidth), typeof(double), typeof(FieldSettings), new PropertyMetadata(double.NaN));
        public double CellMaxWidth { get => (double)GetValue(CellMaxWidthProperty); set => SetValue(CellMaxWidthProperty, value); }

        public static readonly DependencyProperty CellMinWidthProperty = DependencyProperty.Register(nameof(CellMinWidth), typeof(double), typeof(FieldSettings), new PropertyMetadata(double.NaN));
        public double CellMinWidth { get => (double)GetValue(CellMinWidthProperty); set => SetValue(CellMinWidthProperty, value); }

        public bool? AllowEdit { get; set; }
        public AllowFieldFixing AllowFixing { get; set; }
        public bool? AllowResize { get; set; }
        public FieldAutoSizeOptions? AutoSizeOptions { get; set; }
        public FieldAutoSizeScope AutoSizeScope { get; set; }
        public CellClickAction CellClickAction { get; set; }
        public double CellMinHeight { get; set; } = double.NaN;
        public double CellWidth { get; set; } = double.NaN;
        public Style CellValuePresenterStyle { get; set; }
        public DataItemUpdateTrigger? DataItemUpdateTrigger { get; set; }
        public bool? DataValueChangedNotificationsActive { get; set; }
        public Type EditAsType { get; set; }
        public Style EditorStyle { get; set; }
        public Type EditorType { get; set; }
        public LabelClickAction LabelClickAction { get; set; }
        public double LabelMaxWidth { get; set; } = double.NaN;
        public double LabelMinWidth { get; set; } = double.NaN;
        public Style LabelPresenterStyle { get; set; }
        public System.Collections.IComparer SortComparer { get; set; }
    }

    public class FieldLayoutSettings : DependencyObject
    {
        public static readonly DependencyProperty AutoGenerateFieldsProperty = DependencyProperty.Register(nameof(AutoGenerateFields), typeof(bool?), typeof(FieldLayoutSettings));
        public bool? AutoGenerateFields { get => (bool?)GetValue(AutoGenerateFieldsProperty); set => SetValue(AutoGenerateFieldsProperty, value); }

        public AddNewRecordLocation AddNewRecordLocation { get; set; }
        public bool? AllowAddNew { get; set; }
        public bool? AllowDelete { get; set; }
        public AllowFieldMoving AllowFieldMoving { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
        public Style DataRecordCellAreaStyle { get; set; }
        public Style DataRecordPresenterStyle { get; set; }
        public DataRecordSizingMode DataRecordSizingMode { get; set; }
        public ExpansionIndicatorDisplayMode ExpansionIndicatorDisplayMode { get; set; }
        public FixedFieldUIType FixedFieldUIType { get; set; }
        public bool? HighlightAlternateRecords { get; set; }
        public LabelLocation LabelLocation { get; set; }
        public double RecordSelectorExtent { get; set; } = double.NaN;
        public RecordSelectorLocation RecordSelectorLocation { get; set; }
        public Style RecordSelectorStyle { get; set; }
        public SelectionType SelectionTypeCell { get; set; }
        public SelectionType SelectionTypeField { get; set; }
        public SelectionType SelectionTypeRecord { get; set; }
        public SortEvaluationMode SortEvaluationMode { get; set; }
    }

    public class GridViewSettings : DependencyObject
    {
        public bool AllowLastRecordScrollToTop { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }

    public class CellBinding : DependencyObject
    {
        public CellBindingTarget Target { get; set; }
        /// <summary>Name of the target's property that the binding sets.</summary>
        public string Property { get; set; }
        public BindingBase Binding { get; set; }
    }

    public class CellBindingCollection : ObservableCollection<CellBinding> { }

    public abstract class FieldItem : DependencyObject, INotifyPropertyChanged
    {
        private FieldSettings _settings;

        public FieldSettings Settings { get => _settings ?? (_settings = new FieldSettings()); set => _settings = value; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>A column: reads and writes the data item's property named Name (or AlternateBinding's path).</summary>
    public class Field : FieldItem
    {
        private FieldLength _width = FieldLength.InitialAuto;
        private Visibility _visibility;
        private object _label;
        private FieldPosition _actualPosition;
        private FixedFieldLocation _fixedLocation;
        private bool _isSelected;
        private SortStatus _sortStatus;

        public Field() { }

        public Field(string name) { Name = name; }

        public Field(string name, object label) : this(name) { Label = label; }

        public string Name { get; set; }
        public object Label { get => _label ?? Name; set { _label = value; OnPropertyChanged(); } }
        public object Tag { get; set; }
        public Type DataType { get; set; }
        public Type EditorType { get; set; }
        public IValueConverter Converter { get; set; }
        public bool? AllowEdit { get; set; }
        public bool? IsReadOnly { get; set; }
        public bool? IsExpandable { get; set; }
        public bool IsPrimary { get; set; }
        public bool? IsTabStop { get; set; }
        public bool? IsTabStopInAddRecord { get; set; }
        public HorizontalAlignment? HorizontalContentAlignment { get; set; }
        public BindingBase AlternateBinding { get; set; }
        public BindingRetentionMode AlternateBindingRetentionMode { get; set; }
        public BindingType BindingType { get; set; }
        public CellBindingCollection CellBindings { get; } = new CellBindingCollection();
        public FieldLayout Owner { get; internal set; }

        public FieldLength Width { get => _width; set { _width = value; OnPropertyChanged(); } }
        public Visibility Visibility { get => _visibility; set { _visibility = value; OnPropertyChanged(); } }
        public FieldPosition ActualPosition { get => _actualPosition; set { _actualPosition = value; OnPropertyChanged(); } }
        public FixedFieldLocation FixedLocation { get => _fixedLocation; set { _fixedLocation = value; OnPropertyChanged(); } }
        public bool IsFixed => FixedLocation != FixedFieldLocation.Scrollable;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
        public SortStatus SortStatus { get => _sortStatus; internal set { _sortStatus = value; OnPropertyChanged(); } }

        public int Index => Owner?.Fields.IndexOf(this) ?? -1;

        /// <summary>
        /// Falls back to a fixed 100 when neither Width nor Settings.CellWidth gives pixels, unlike
        /// Infragistics, which resolves the width from the laid-out field.
        /// </summary>
        public double CellWidthResolved => Width.IsPixel ? Width.Value : !double.IsNaN(Settings.CellWidth) ? Settings.CellWidth : 100;
        public double LabelWidthResolved => CellWidthResolved;

        public void PerformAutoSize() => PerformAutoSize(FieldAutoSizeOptions.All, FieldAutoSizeScope.AllRecords);

        /// <summary>
        /// Both arguments are ignored in this stub, and the width only becomes Auto without
        /// measuring labels or cells, unlike Infragistics, which sizes the field to its content.
        /// </summary>
        public void PerformAutoSize(FieldAutoSizeOptions options, FieldAutoSizeScope scope) => Width = FieldLength.Auto;

        internal string Path => AlternateBinding is Binding b && BindingType == BindingType.UseAlternateBinding ? b.Path?.Path : Name;

        internal object GetValue(object dataItem)
        {
            if (dataItem == null || string.IsNullOrEmpty(Path))
                return null;
            object current = dataItem;
            foreach (var part in Path.Split('.'))
                current = current?.GetType().GetProperty(part)?.GetValue(current, null);
            return current;
        }

        internal void SetValue(object dataItem, object value)
        {
            // Only a property directly on the item is found, so a dotted path that GetValue can
            // read is silently not written here, unlike the grid's binding, which can set a nested
            // path.
            var property = dataItem?.GetType().GetProperty(Path ?? "");
            if (property != null && property.CanWrite)
                property.SetValue(dataItem, value, null);
        }
    }

    public class UnboundField : Field
    {
        public UnboundField() { BindingType = BindingType.Unbound; }
    }

    public class TemplateField : UnboundField
    {
        public DataTemplate DisplayTemplate { get; set; }
        public DataTemplate EditTemplate { get; set; }
    }

    public class FieldCollection : ObservableCollection<Field>
    {
        private int _updateCount;

        internal FieldLayout Owner { get; set; }

        public Field this[string name] => this.FirstOrDefault(f => f.Name == name);

        public int IndexOf(string name) => IndexOf(this[name]);

        public void BeginUpdate() => _updateCount++;

        public void EndUpdate()
        {
            if (_updateCount > 0 && --_updateCount == 0)
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        protected override void InsertItem(int index, Field item)
        {
            item.Owner = Owner;
            base.InsertItem(index, item);
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_updateCount == 0)
                base.OnCollectionChanged(e);
        }
    }

    public class FieldSortDescription
    {
        public Field Field { get; set; }
        public string FieldName { get; set; }
        public ListSortDirection Direction { get; set; }
    }

    public class FieldSortDescriptionCollection : ObservableCollection<FieldSortDescription>
    {
        public int IndexOf(Field field) => this.ToList().FindIndex(d => d.Field == field || (d.Field == null && d.FieldName == field?.Name));
    }

    public class RecordFilter
    {
        public string FieldName { get; set; }
        public Field Field { get; set; }
        public ConditionGroup Conditions { get; } = new ConditionGroup();
    }

    public class RecordFilterCollection : ObservableCollection<RecordFilter> { }

    public class FieldLayout : DependencyObject
    {
        private FieldLayoutSettings _settings;

        public FieldLayout()
        {
            Fields = new FieldCollection { Owner = this };
            SortedFields.CollectionChanged += (s, e) =>
            {
                foreach (var field in Fields)
                    field.SortStatus = SortedFields.Where(d => (d.Field ?? Fields[d.FieldName]) == field)
                        .Select(d => d.Direction == ListSortDirection.Ascending ? SortStatus.Ascending : SortStatus.Descending).FirstOrDefault();
            };
        }

        public object Key { get; set; }
        public object Tag { get; set; }
        public string ParentFieldName { get; set; }
        public object ParentFieldLayoutKey { get; set; }
        public FieldCollection Fields { get; }
        public FieldLayoutSettings Settings { get => _settings ?? (_settings = new FieldLayoutSettings()); set => _settings = value; }
        public FieldSortDescriptionCollection SortedFields { get; } = new FieldSortDescriptionCollection();
        public RecordFilterCollection RecordFilters { get; } = new RecordFilterCollection();
        internal bool IsInitialized { get; set; }
    }

    public class FieldLayoutCollection : ObservableCollection<FieldLayout>
    {
        public FieldLayout this[string key] => this.FirstOrDefault(l => Equals(l.Key, key));
    }
}
