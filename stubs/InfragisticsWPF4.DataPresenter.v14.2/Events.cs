// Stand-in for the Infragistics WPF data grid (a paid product that can't be had): the event arguments of the grid
// events the program handles.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Infragistics.Windows.Editors;

namespace Infragistics.Windows.DataPresenter.Events
{
    public class CellEventArgs : RoutedEventArgs
    {
        public CellEventArgs(Cell cell) { Cell = cell; }

        public Cell Cell { get; }
    }

    public class CellActivatedEventArgs : CellEventArgs
    {
        public CellActivatedEventArgs(Cell cell) : base(cell) { }
    }

    public class CellDeactivatingEventArgs : CellEventArgs
    {
        public CellDeactivatingEventArgs(Cell cell) : base(cell) { }

        public bool Cancel { get; set; }
    }

    public class CellChangedEventArgs : CellEventArgs
    {
        public CellChangedEventArgs(Cell cell, ValueEditor editor) : base(cell) { Editor = editor; }

        public ValueEditor Editor { get; }

        public void SetHandled() => Handled = true;
    }

    public class EditModeStartingEventArgs : CellEventArgs
    {
        public EditModeStartingEventArgs(Cell cell) : base(cell) { }

        public bool Cancel { get; set; }
    }

    public class EditModeStartedEventArgs : CellEventArgs
    {
        public EditModeStartedEventArgs(Cell cell, ValueEditor editor) : base(cell) { Editor = editor; }

        public ValueEditor Editor { get; }
    }

    public class EditModeEndingEventArgs : CellEventArgs
    {
        public EditModeEndingEventArgs(Cell cell, ValueEditor editor, bool acceptChanges, bool force) : base(cell)
        {
            Editor = editor;
            AcceptChanges = acceptChanges;
            Force = force;
        }

        public ValueEditor Editor { get; }
        public bool AcceptChanges { get; }
        public bool Force { get; }
        public bool Cancel { get; set; }
    }

    public class CellsInViewChangedEventArgs : RoutedEventArgs
    {
        public CellsInViewChangedEventArgs(List<VisibleDataBlock> currentCellsInView) { CurrentCellsInView = currentCellsInView; }

        public List<VisibleDataBlock> CurrentCellsInView { get; }
    }

    public class FieldLayoutInitializedEventArgs : RoutedEventArgs
    {
        public FieldLayoutInitializedEventArgs(FieldLayout fieldLayout) { FieldLayout = fieldLayout; }

        public FieldLayout FieldLayout { get; }
    }

    public class FieldPositionChangingEventArgs : RoutedEventArgs
    {
        public FieldPositionChangingEventArgs(Field field, FieldPositionChangeReason changeReason)
        {
            Field = field;
            ChangeReason = changeReason;
        }

        public Field Field { get; }
        public FieldPositionChangeReason ChangeReason { get; }
        public bool Cancel { get; set; }
    }

    public class InitializeCellValuePresenterEventArgs : RoutedEventArgs
    {
        public InitializeCellValuePresenterEventArgs(CellValuePresenter cellValuePresenter, bool isNew)
        {
            CellValuePresenter = cellValuePresenter;
            IsNew = isNew;
        }

        public CellValuePresenter CellValuePresenter { get; }
        public bool IsNew { get; }
    }

    public class RecordEventArgs : RoutedEventArgs
    {
        public RecordEventArgs(Record record) { Record = record; }

        public Record Record { get; }
    }

    public class InitializeRecordEventArgs : RecordEventArgs
    {
        public InitializeRecordEventArgs(Record record, bool reInitialize) : base(record) { ReInitialize = reInitialize; }

        public bool ReInitialize { get; }
    }

    public class RecordActivatedEventArgs : RecordEventArgs
    {
        public RecordActivatedEventArgs(Record record) : base(record) { }
    }

    public class RecordDeactivatingEventArgs : RecordEventArgs
    {
        public RecordDeactivatingEventArgs(Record record) : base(record) { }

        public bool Cancel { get; set; }
    }

    public class RecordAddedEventArgs : RoutedEventArgs
    {
        public RecordAddedEventArgs(DataRecord record) { Record = record; }

        public DataRecord Record { get; }
    }

    public class RecordCollapsedEventArgs : RecordEventArgs
    {
        public RecordCollapsedEventArgs(Record record) : base(record) { }
    }

    public class RecordExpandedEventArgs : RecordEventArgs
    {
        public RecordExpandedEventArgs(Record record) : base(record) { }
    }

    public class RecordExpandingEventArgs : RecordEventArgs
    {
        public RecordExpandingEventArgs(Record record) : base(record) { }

        public bool Cancel { get; set; }
    }

    public class RecordsDeletingEventArgs : RoutedEventArgs
    {
        public RecordsDeletingEventArgs(ReadOnlyCollection<Record> records) { Records = records; }

        public ReadOnlyCollection<Record> Records { get; }
        public bool Cancel { get; set; }
        /// <summary>
        /// The grid in this stub ignores this and UndeleteStrategy and never shows a prompt, unlike
        /// Infragistics, which asks before deleting while this is true.
        /// </summary>
        public bool DisplayPromptMessage { get; set; } = true;
        public UndeleteRecordsStrategy UndeleteStrategy { get; set; }
    }

    public class SelectedItemsChangedEventArgs : RoutedEventArgs
    {
        public SelectedItemsChangedEventArgs(Type type) { Type = type; }

        public Type Type { get; }
    }

    public class SelectedItemsChangingEventArgs : RoutedEventArgs
    {
        public SelectedItemsChangingEventArgs(SelectedItemHolder newSelection) { NewSelection = newSelection; }

        public SelectedItemHolder NewSelection { get; }
        public bool Cancel { get; set; }
    }

    public class SortedEventArgs : RoutedEventArgs
    {
        public SortedEventArgs(FieldLayout fieldLayout) { FieldLayout = fieldLayout; }

        public FieldLayout FieldLayout { get; }
    }

    public class SortingEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }
}
