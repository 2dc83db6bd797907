/*
 * Connects a XamDataGrid's header sorting to an IViewTable data source, which performs the actual
 * ordering. The constructor switches the grid to manual sort evaluation and single-field label
 * clicks, and gives each newly created UI field a comparer that rates all values equal. After any
 * change to a field layout's SortedFields, SortInternal converts them to SortingField entries and
 * passes them to IViewTable.Sort. GetContent and SetContent convert between the grid's sorted
 * fields and DataGridSortContent ids, and the menu builders and FieldSort toggle a field's
 * direction. An optional CanSortFunc can block FieldSort, SortClear and sorting started by the
 * grid itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Sorting;
using DataStructure.Util;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using UiSupporting.Menu;

namespace UiSupporting.DataGrid
{
    public class DataGridSortManager
    {
        private readonly XamDataGrid _dataGrid;

        private Func<bool> _canSortFunc;

        /// ソート可能な状態ならtrueを返します
        public Func<bool> CanSortFunc
        {
            get { return _canSortFunc; }
            set { _canSortFunc = value; }
        }

        /// <summary>
        /// Gives the display label used as the default menu text; any value other than the two
        /// directions throws.
        /// </summary>
        public static string GetDirectionName(ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    return "昇順";
                case ListSortDirection.Descending:
                    return "降順";
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }

        public DataGridSortManager(XamDataGrid dataGrid, DataGridFieldManager dataGridFieldManager)
        {
            _dataGrid = dataGrid;
            // A header click sorts by that field alone instead of adding it to the existing sort
            // fields.
            dataGrid.FieldSettings.LabelClickAction = LabelClickAction.SortByOneFieldOnly;
            // Manual evaluation stops the grid from reordering records itself; the order comes
            // from the data source through SortReal.
            dataGrid.FieldLayoutSettings.SortEvaluationMode = SortEvaluationMode.Manual;
            // UiFieldCreated is static, so removing it first drops a copy added by an earlier
            // manager on the same field manager, leaving one subscription.
            dataGridFieldManager.UiFieldCreated -= UiFieldCreated;
            dataGridFieldManager.UiFieldCreated += UiFieldCreated;

            // Removing a handler that is not attached does nothing, so each pair leaves exactly
            // one subscription from this instance.
            dataGrid.Sorting -= DataGridSorting;
            dataGrid.Sorting += DataGridSorting;
            dataGrid.Sorted -= DataGridSorted;
            dataGrid.Sorted += DataGridSorted;
        }

        public DataGridSortContent GetContent()
        {
            var contents = new List<DataGridSortBandContent>();
            // Only layouts with at least one sorted field produce a band entry, so unsorted bands
            // are left out.
            foreach (var fieldLayout in _dataGrid.FieldLayouts)
            {
                var dFields = fieldLayout.SortedFields.Select(GetSortingField).ToArray();
                if (dFields.Length != 0)
                {
                    var bandId = DataGridFieldManager.GetBandId(fieldLayout);
                    var content = new DataGridSortBandContent
                    {
                        Band = bandId.Value,
                        Fields = dFields.Select(GetDataGridSortFieldContent).ToArray()
                    };
                    contents.Add(content);
                }
            }
            return new DataGridSortContent { Bands = contents.ToArray() };
        }

        private static DataGridSortFieldContent GetDataGridSortFieldContent(SortingField sortingField)
        {
            return new DataGridSortFieldContent
            {
                Field = sortingField.FieldId.Value,
                Direction = sortingField.Direction
            };
        }

        /// <summary>
        /// Stored numbers are mapped back to this table's ids through IdCreator; bands and fields
        /// that no longer resolve are skipped, and CanSortFunc is not consulted.
        /// </summary>
        public void SetContent(DataGridSortContent content, ITable table, bool explicitInitialize)
        {
            if (content == null)
            {
                return;
            }

            // Layouts still in this set received no sort from content; with explicitInitialize
            // they are cleared, so the grid shows only the stored sort.
            var rests = new HashSet<FieldLayout>(_dataGrid.FieldLayouts);

            var bands = content.Bands;
            if (bands != null)
            {
                var idCreator = new IdCreator(table.Db);
                foreach (var band in bands)
                {
                    var cutBandId = idCreator.GetBandId(table, band.Band);
                    var fieldLayout = DataGridFieldManager.FindFieldLayout(_dataGrid.FieldLayouts, cutBandId);
                    if (fieldLayout != null)
                    {
                        var targetBandContent = band.Fields;
                        if (targetBandContent != null)
                        {
                            var sfields = new List<FieldSortDescription>();
                            foreach (var fieldContent in targetBandContent)
                            {
                                var fieldId = idCreator.GetFieldId(table, fieldContent.Field);
                                var field = DataGridFieldManager.FindField(fieldLayout.Fields, fieldId);
                                if (field != null)
                                {
                                    var desc = new FieldSortDescription
                                    {
                                        Field = field,
                                        Direction = fieldContent.Direction
                                    };
                                    sfields.Add(desc);
                                }
                            }

                            // If none of a band's fields resolve, for example both of its two
                            // stored fields were removed, its current sort is kept and the layout
                            // stays in rests.
                            if (sfields.Count > 0)
                            {
                                var sflds = fieldLayout.SortedFields;
                                // The stored fields replace the band's sort rather than merging
                                // with it.
                                sflds.Clear();
                                foreach (var sfield in sfields)
                                {
                                    sflds.Add(sfield);
                                }

                                // Manual evaluation means the new order reaches the records only
                                // through the data source.
                                SortInternal(fieldLayout);

                                rests.Remove(fieldLayout);
                            }
                        }
                    }
                }
            }

            if (explicitInitialize)
            {
                foreach (var fieldLayout in rests)
                {
                    fieldLayout.SortedFields.Clear();
                    SortInternal(fieldLayout);
                }
            }
        }

        public MenuItem MakeAscendingMenu(Field uiField, string label = null)
        {
            var text = label ?? GetDirectionName(ListSortDirection.Ascending);

            // 条件が変化するのでラムダ内で条件を評価させるためにcopy
            var sort = uiField.SortStatus;
            // The item calls FieldSort, so clicking it on a field already sorted ascending removes
            // that field from the sort instead of sorting it again.
            var menu = MenuMaker.Leaf(text, () => FieldSort(uiField, SortStatus.Ascending),
                MenuMaker.Executable, () => sort == SortStatus.Ascending);
            return menu;
        }

        public MenuItem MakeDescendingMenu(Field uiField, string label = null)
        {
            var text = label ?? GetDirectionName(ListSortDirection.Descending);

            // 条件が変化するのでラムダ内で条件を評価させるためにcopy
            var sort = uiField.SortStatus;
            // As with the ascending item, clicking this on a field already sorted descending takes
            // the field out of the sort.
            var menu = MenuMaker.Leaf(text, () => FieldSort(uiField, SortStatus.Descending),
                MenuMaker.Executable, () => sort == SortStatus.Descending);
            return menu;
        }

        /// <summary>
        /// Rates every pair of values as equal, so the grid's own comparison never tells records
        /// apart.
        /// </summary>
        private class DummyComparer : System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                return 0;
            }
        }

        /// <summary>
        /// One shared instance serves every field, as the comparer holds no state.
        /// </summary>
        private static readonly DummyComparer FieldDummyComparer = new DummyComparer();

        private static void UiFieldCreated(object sender, UiFieldEventArgs e)
        {
            // デフォルトはマルチフィールドのフィールドが逐次ソートされるような動作になっているのでソート以外では動かないようにする
            e.UiField.Settings.SortComparer = FieldDummyComparer;
        }

        public void SortClear(BandId bandId)
        {
            var fieldLayout = DataGridFieldManager.FindFieldLayout(_dataGrid.FieldLayouts, bandId);
            if (fieldLayout == null)
            {
                return;
            }

            // Only an explicit false blocks; with no func set, clearing goes ahead.
            if (_canSortFunc?.Invoke() == false)
            {
                return;
            }

            fieldLayout.SortedFields.Clear();

            SortInternal(fieldLayout);
        }

        public void FieldSort(Field uiField, SortStatus sort)
        {
            var fieldLayout = DataGridUtility.FindFieldLayout(_dataGrid, uiField);
            if (fieldLayout == null)
            {
                return;
            }

            if (_canSortFunc?.Invoke() == false)
            {
                return;
            }

            // -1 when the field is not among the sorted fields.
            var idx = fieldLayout.SortedFields.IndexOf(uiField);
            // A field sorted ascending at index 1 is removed by FieldSort(Ascending);
            // FieldSort(Descending) replaces it at index 1; an unsorted field given Descending is
            // appended as the last key.
            if (sort == SortStatus.NotSorted || sort == uiField.SortStatus)
            {
                // None処理、ソート済みに再度ソート時は解除する
                if (idx >= 0)
                {
                    fieldLayout.SortedFields.RemoveAt(idx);
                }
            }
            else
            {
                var direction = GetListSortDirection(sort);
                var desc = new FieldSortDescription
                {
                    Field = uiField,
                    Direction = direction
                };
                if (idx >= 0)
                {
                    fieldLayout.SortedFields.RemoveAt(idx);
                    // Replacing at the same index keeps the field's place among the sort keys.
                    fieldLayout.SortedFields.Insert(idx, desc);
                }
                else
                {
                    fieldLayout.SortedFields.Add(desc);
                }
            }

            // Runs even when nothing changed, such as NotSorted on a field that was not sorted.
            SortInternal(fieldLayout);
        }

        private void DataGridSorting(object sender, SortingEventArgs e)
        {
            // Cancels sorting started by the grid, such as a header click, while sorting is
            // vetoed.
            if (_canSortFunc?.Invoke() == false)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// NotSorted and unknown values map to Ascending; FieldSort handles NotSorted itself before
        /// it gets here.
        /// </summary>
        private static ListSortDirection GetListSortDirection(SortStatus sort)
        {
            switch (sort)
            {
                case SortStatus.NotSorted:
                    return ListSortDirection.Ascending;
                case SortStatus.Ascending:
                    return ListSortDirection.Ascending;
                case SortStatus.Descending:
                    return ListSortDirection.Descending;
                default:
                    return ListSortDirection.Ascending;
            }
        }

        private void DataGridSorted(object sender, SortedEventArgs e)
        {
            // After the grid applies a header click to SortedFields, the same order is forwarded
            // to the data source.
            SortInternal(e.FieldLayout);
        }

        private void SortInternal(FieldLayout fieldLayout)
        {
            var bandId = DataGridFieldManager.GetBandId(fieldLayout);
            var sortingFields = GetSortingFields(fieldLayout);
            SortReal(bandId, sortingFields);
        }

        /// <summary>
        /// The grid's DataSource must be an IViewTable; any other source makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private void SortReal(BandId bandId, SortingField[] sortingFields)
        {
            ((IViewTable)_dataGrid.DataSource).Sort(bandId, sortingFields);
        }

        public static SortingField[] GetSortingFields(FieldLayout fieldLayout)
        {
            // Keeps SortedFields order, so the first entry is passed first to IViewTable.Sort.
            return fieldLayout.SortedFields.Select(GetSortingField).ToArray();
        }

        private static SortingField GetSortingField(FieldSortDescription desc)
        {
            var dbField = DataGridFieldManager.GetDbField(desc.Field, true);
            return new SortingField { FieldId = dbField.Id, Direction = desc.Direction };
        }
    }
}
