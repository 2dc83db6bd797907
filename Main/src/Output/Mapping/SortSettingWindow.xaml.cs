/*
 * Dialog window for editing a list of sort keys for one band: each grid row pairs one of the
 * band's fields with a sort direction and has a delete button. The constructor builds the combo
 * items and grid columns, loads the given sorting fields into _viewRecords (the grid's data
 * source) and hooks the events. Edits made in the grid's add row are committed into that
 * collection as soon as a cell changes. On OK every row is converted back into a SortingField and
 * stored in ResultSortingFields, and DialogResult is set to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Collections;
using JetBrains.Annotations;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using DataStructure;
using DataStructure.Sorting;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;

namespace Main.Output.Mapping
{
    public partial class SortSettingWindow : Window
    {
        [NotNull]
        private readonly UiGlobal _uiGlobal;
        [NotNull]
        private readonly ObservableCollectionExtended<ViewRecord> _viewRecords = new ObservableCollectionExtended<ViewRecord>();
        [NotNull]
        private readonly FieldId _defaultFieldId;
        [NotNull]
        private readonly Field _fieldIdField;

        private IDatabase Db { get { return _uiGlobal.Db; } }

        public SortingField[] ResultSortingFields { get; private set; }



        public SortSettingWindow([NotNull] UiGlobal uiGlobal, [NotNull] IBand band, [CanBeNull] SortingField[] sortingFields)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;

            var fieldIds = band.FieldIds;
            // With no fields in the band, _defaultFieldId is left unassigned.
            if (fieldIds.Length > 0)
                _defaultFieldId = fieldIds[0];

            ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Select);
            DataGrid.FieldLayoutSettings.AutoFitMode = AutoFitMode.Never;

            var fieldIdItems = CreateFieldIdItems(band, fieldIds);

            _fieldIdField = SetupFieldsLayout(DataGrid.FieldLayouts, fieldIdItems);

            new SortHelper(DataGrid, true, true);

            DataGrid.CellChanged += FieldsDataGridCellChanged;

            OkButton.Click += OkButtonClick;

            // Incoming keys whose field is not in this band are dropped, so a null or fully
            // mismatched list opens an empty grid.
            if (sortingFields?.Length > 0)
            {
                _viewRecords.AddRange(sortingFields
                    .Where(f => fieldIds.Contains(f.FieldId))
                    .Select(CreateRecord));
            }

            DataGrid.DataSource = _viewRecords;
        }



        [NotNull]
        private static ViewRecord CreateRecord([NotNull] SortingField sortingField)
        {
            return new ViewRecord()
            {
                FieldId = sortingField.FieldId,
                Direction = sortingField.Direction,
            };
        }

        [NotNull]
        private Field SetupFieldsLayout([NotNull] FieldLayoutCollection fieldLayouts, [NotNull] ComboBoxDataItem[] fieldIdItems)
        {
            var fieldLayout = new FieldLayout();
            var fieldSet = new DataGridFieldSet<ViewRecord>(fieldLayout);

            ((ComboBoxItemsProvider)Resources["FieldIdItemsProvider"]).ItemsSource = fieldIdItems;
            var fieldIdField = fieldSet.CreateField(nameof(ViewRecord.FieldId));
            fieldIdField.Settings.EditorType = typeof(XamComboEditor);
            fieldIdField.Settings.EditorStyle = (Style)Resources["FieldIdFieldStyle"];
            fieldIdField.Width = new FieldLength(1, FieldLengthUnitType.Star);

            ((ComboBoxItemsProvider)Resources["DirectionItemsProvider"]).ItemsSource = CreateDirectionItems();
            var directionField = fieldSet.CreateField(nameof(ViewRecord.Direction));
            directionField.Settings.EditorType = typeof(XamComboEditor);
            directionField.Settings.EditorStyle = (Style)Resources["DirectionFieldStyle"];
            directionField.Width = new FieldLength(60, FieldLengthUnitType.Pixel);

            var deleteField = fieldSet.CreateField(nameof(ViewRecord.DeleteButton), false);
            deleteField.Settings.EditorStyle = (Style)Resources["DeleteButtonStyle"];
            deleteField.Width = FieldLength.Auto;

            fieldLayouts.Add(fieldLayout);

            return fieldIdField;
        }

        [NotNull]
        private ComboBoxDataItem[] CreateFieldIdItems([NotNull] IBand band, [NotNull] FieldId[] fieldIds)
        {
            // Field names are read from the band while holding the database access lock; an id
            // with no field gets a fixed placeholder name.
            using (Db.BeginAccessLock())
            {
                return fieldIds.Select(id => new ComboBoxDataItem(
                        id,
                        band.GetField(id)?.Name ?? "(不明)"))
                    .ToArray();
            }
        }

        [NotNull]
        private static ComboBoxDataItem[] CreateDirectionItems()
        {
            return new[]
            {
                new ComboBoxDataItem(ListSortDirection.Ascending, SortingField.GetDirectionText(ListSortDirection.Ascending)),
                new ComboBoxDataItem(ListSortDirection.Descending, SortingField.GetDirectionText(ListSortDirection.Descending)),
            };
        }

        private void FieldsDataGridCellChanged(object sender, CellChangedEventArgs e)
        {
            var record = e.Cell.Record;
            if (record.IsAddRecord)
            {
                // Committing on the first change moves the new row into _viewRecords at once
                // instead of waiting for the user to leave the add row.
                record.RecordManager.CommitAddRecord();

                // If the first edit was to the direction, the row would still hold FieldId.Empty,
                // so it gets the default field. For example, picking Descending in the add row
                // gives a row for the band's first field sorted descending. FieldId raises change
                // notification, so the grid shows the assigned field.
                if (e.Cell.Field != _fieldIdField)
                {
                    var vwRecord = (ViewRecord)record.DataItem;
                    if (vwRecord.FieldId == FieldId.Empty)
                        vwRecord.FieldId = _defaultFieldId;
                }
            }
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            var valuePresenter = DataGridUtility.GetCellValuePresenter(sender);
            if (valuePresenter == null) return;
            var viewRecord = valuePresenter.Record.DataItem as ViewRecord;
            // Removing from the bound collection removes the row from the grid.
            _viewRecords.Remove(viewRecord);
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Rows are converted in collection order, which is the order in which the keys are
            // returned.
            ResultSortingFields = _viewRecords
                .Select(GetSortingField)
                .ToArray();

            DialogResult = true;

            Close();
        }

        private static SortingField GetSortingField([NotNull] ViewRecord viewRecord)
        {
            return new SortingField()
            {
                FieldId = viewRecord.FieldId,
                Direction = viewRecord.Direction,
            };
        }

        public class ViewRecord : AbstractViewModel
        {
            /// <summary>
            /// Starts as FieldId.Empty, the value the cell-changed handler checks for.
            /// </summary>
            private FieldId _fieldId = FieldId.Empty;

            [DisplayName("フィールド")]
            public FieldId FieldId { get { return _fieldId; } set { SetValue(ref _fieldId, value, nameof(FieldId)); } }

            [DisplayName("順序")]
            public ListSortDirection Direction { get; set; }

            [DisplayName("削除")]
            public string DeleteButton { get { return "削除"; } }
        }
    }
}
