// Stand-in for the Infragistics WPF data grid (a paid product that can't be had): records and cells over the data
// source's items, with the members the program calls. No rendering, no theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Infragistics.Windows.DataPresenter
{
    public abstract class Record
    {
        private bool _isExpanded;

        protected Record(DataPresenterBase dataPresenter, FieldLayout fieldLayout, Record parentRecord, RecordManager recordManager)
        {
            DataPresenter = dataPresenter;
            FieldLayout = fieldLayout;
            ParentRecord = parentRecord;
            RecordManager = recordManager;
        }

        public DataPresenterBase DataPresenter { get; }
        public FieldLayout FieldLayout { get; }
        public Record ParentRecord { get; }
        public RecordManager RecordManager { get; }
        public RecordCollectionBase ParentCollection { get; internal set; }
        public virtual bool IsDataRecord => false;
        public virtual bool IsSpecialRecord => false;
        public Visibility Visibility { get; set; }
        public DataRecord UltimateParentRecord => (ParentRecord == null ? this : ParentRecord.UltimateParentRecord) as DataRecord;
        public int VisibleIndex => ParentCollection?.IndexOf(this) ?? -1;

        public bool IsActive
        {
            get => DataPresenter?.ActiveRecord == this;
            set
            {
                if (DataPresenter != null)
                    DataPresenter.ActiveRecord = value ? this : IsActive ? null : DataPresenter.ActiveRecord;
            }
        }

        public bool IsSelected
        {
            get => DataPresenter?.SelectedItems.Records.Contains(this) == true;
            set
            {
                var records = DataPresenter?.SelectedItems.Records;
                if (records == null) return;
                if (value && !records.Contains(this)) records.Add(this);
                else if (!value) records.Remove(this);
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                if (value && DataPresenter != null && !DataPresenter.RaiseRecordExpanding(this))
                    return;
                _isExpanded = value;
                DataPresenter?.RaiseExpansion(this, value);
            }
        }
    }

    public abstract class RecordCollectionBase : Collection<Record> { }

    public class RecordCollection : RecordCollectionBase
    {
        protected override void InsertItem(int index, Record item)
        {
            item.ParentCollection = this;
            base.InsertItem(index, item);
        }
    }

    public class ViewableRecordCollection : ReadOnlyCollection<Record>
    {
        public ViewableRecordCollection(IList<Record> list) : base(list) { }
    }

    public class SelectedRecordCollection : Collection<Record>
    {
        public void AddRange(IEnumerable<Record> records)
        {
            foreach (var record in records.ToList())
            {
                if (!Contains(record))
                    Add(record);
            }
        }
    }

    public class SelectedFieldCollection : Collection<Field> { }

    public class SelectedCellCollection : Collection<Cell> { }

    public class SelectedItemHolder : IEnumerable
    {
        public SelectedRecordCollection Records { get; } = new SelectedRecordCollection();
        public SelectedFieldCollection Fields { get; } = new SelectedFieldCollection();
        public SelectedCellCollection Cells { get; } = new SelectedCellCollection();

        public IEnumerator GetEnumerator() => Records.Cast<object>().Concat(Fields).Concat(Cells).GetEnumerator();
    }

    public class Cell
    {
        internal Cell(DataRecord record, Field field)
        {
            Record = record;
            Field = field;
        }

        public DataRecord Record { get; }
        public Field Field { get; }
        public bool IsDataChanged { get; internal set; }
        public bool IsInEditMode => Record.DataPresenter?.EditingCell == this;

        public object Value
        {
            get => Record.UnboundValues.TryGetValue(Field, out var value) ? value : Field.GetValue(Record.DataItem);
            set => Record.SetCellValue(Field, value);
        }

        public bool IsActive
        {
            get => Record.DataPresenter?.ActiveCell == this;
            set
            {
                if (Record.DataPresenter != null)
                    Record.DataPresenter.ActiveCell = value ? this : IsActive ? null : Record.DataPresenter.ActiveCell;
            }
        }
    }

    public class CellCollection : Collection<Cell>
    {
        public Cell this[Field field] => this.FirstOrDefault(c => c.Field == field);
        public Cell this[string name] => this.FirstOrDefault(c => c.Field.Name == name);
    }

    public class DataRecord : Record
    {
        private CellCollection _cells;
        private ExpandableFieldRecordCollection _childRecords;
        internal readonly Dictionary<Field, object> UnboundValues = new Dictionary<Field, object>();

        internal DataRecord(DataPresenterBase dataPresenter, FieldLayout fieldLayout, Record parentRecord, RecordManager recordManager, object dataItem, bool isAddRecord)
            : base(dataPresenter, fieldLayout, parentRecord, recordManager)
        {
            DataItem = dataItem;
            IsAddRecord = isAddRecord;
        }

        public object DataItem { get; internal set; }
        public bool IsAddRecord { get; internal set; }
        /// <summary>Drops a value kept for the cell, so it is read from the data item again.</summary>
        public void RefreshCellValue(Field field) => UnboundValues.Remove(field);
        public override bool IsDataRecord => true;
        public override bool IsSpecialRecord => IsAddRecord;
        public bool IsFilteredOut => FieldLayout?.RecordFilters.Any(f => !f.Conditions.IsMatch((f.Field ?? FieldLayout.Fields[f.FieldName])?.GetValue(DataItem))) == true;
        public FixedRecordLocation FixedLocation { get; set; }
        public int DataItemIndex => RecordManager?.SourceItems?.Cast<object>().ToList().IndexOf(DataItem) ?? -1;

        public CellCollection Cells
        {
            get
            {
                if (_cells == null || _cells.Count != FieldLayout.Fields.Count)
                {
                    _cells = new CellCollection();
                    foreach (var field in FieldLayout.Fields)
                        _cells.Add(new Cell(this, field));
                }
                return _cells;
            }
        }

        /// <summary>One expandable record per field whose value is a list (other than text).</summary>
        public ExpandableFieldRecordCollection ChildRecords
        {
            get
            {
                if (_childRecords == null)
                {
                    _childRecords = new ExpandableFieldRecordCollection();
                    foreach (var field in FieldLayout.Fields.Where(f => f.IsExpandable != false))
                    {
                        if (field.GetValue(DataItem) is IEnumerable items && !(items is string))
                            _childRecords.Add(new ExpandableFieldRecord(DataPresenter, FieldLayout, this, field, items));
                    }
                }
                return _childRecords;
            }
        }

        public bool HasChildren => ChildRecords.Any(r => r.ChildRecords.Count > 0);

        public void SetCellValue(Field field, object value)
        {
            if (field.BindingType == BindingType.Unbound)
                UnboundValues[field] = value;
            else
                field.SetValue(DataItem, value);
            var cell = Cells[field];
            if (cell != null)
                cell.IsDataChanged = true;
        }

        public void ExpandToParent()
        {
            for (var parent = ParentRecord; parent != null; parent = parent.ParentRecord)
                parent.IsExpanded = true;
        }
    }

    public class ExpandableFieldRecord : Record
    {
        internal ExpandableFieldRecord(DataPresenterBase dataPresenter, FieldLayout fieldLayout, DataRecord parent, Field field, IEnumerable items)
            : base(dataPresenter, fieldLayout, parent, null)
        {
            Field = field;
            var manager = new RecordManager(dataPresenter, items);
            var layout = dataPresenter?.FieldLayouts.FirstOrDefault(l => l.ParentFieldName == field.Name) ?? new FieldLayout { ParentFieldName = field.Name };
            // The child records are taken from the list once, when this record is built, and
            // DataRecord.ChildRecords keeps them from then on, so items added to or removed from
            // the list later never appear here, unlike Infragistics, which follows a list that
            // raises collection changes.
            foreach (var item in items)
                ChildRecords.Add(new DataRecord(dataPresenter, layout, this, manager, item, false));
        }

        public Field Field { get; }
        public RecordCollection ChildRecords { get; } = new RecordCollection();
    }

    public class ExpandableFieldRecordCollection : Collection<ExpandableFieldRecord>
    {
        public DataRecord GetDataRecordFromDataItem(object dataItem, bool recursive)
        {
            foreach (var expandable in this)
            {
                foreach (var record in expandable.ChildRecords.OfType<DataRecord>())
                {
                    if (Equals(record.DataItem, dataItem))
                        return record;
                    var found = recursive ? record.ChildRecords.GetDataRecordFromDataItem(dataItem, true) : null;
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }

    /// <summary>The records of one list of the data source, and its add record.</summary>
    public class RecordManager
    {
        internal RecordManager(DataPresenterBase dataPresenter, IEnumerable sourceItems)
        {
            DataPresenter = dataPresenter;
            SourceItems = sourceItems;
        }

        internal DataPresenterBase DataPresenter { get; }
        public IEnumerable SourceItems { get; }
        public bool IsSorted => DataPresenter?.FieldLayouts.Any(l => l.SortedFields.Count > 0) == true;
        public DataRecord CurrentAddRecord { get; internal set; }

        /// <summary>Adds the add record's item to the source list and makes it an ordinary record.</summary>
        public void CommitAddRecord()
        {
            var record = CurrentAddRecord;
            if (record == null)
                return;
            (SourceItems as IList)?.Add(record.DataItem);
            record.IsAddRecord = false;
            CurrentAddRecord = null;
            DataPresenter?.RaiseRecordAdded(record);
        }
    }

    public class VisibleDataBlock
    {
        public VisibleDataBlock(List<Record> records, List<Field> fields)
        {
            Records = records;
            Fields = fields;
        }

        public List<Record> Records { get; }
        public List<Field> Fields { get; }
    }

    public abstract class UndeleteRecordsStrategy
    {
        public abstract bool CanUndelete(IList<RecordInfo> oldRecordList);

        public abstract IDictionary<RecordInfo, object> Undelete(IList<RecordInfo> oldRecordList);

        public class RecordInfo
        {
            public RecordInfo(RecordManager recordManager, object dataItem, int dataItemIndex)
            {
                RecordManager = recordManager;
                DataItem = dataItem;
                DataItemIndex = dataItemIndex;
            }

            public RecordManager RecordManager { get; }
            public object DataItem { get; }
            public int DataItemIndex { get; }
        }
    }
}
