/*
 * Supplies combo items for a grid cell. The cell's field carries in its Tag a function mapping a
 * row item to its FieldId choices, and the converter applies that function to the cell's record
 * data item. Records that are not ISearchTableItem give null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DataStructure;
using UiSupporting.ComboEditor;
using Infragistics.Windows.DataPresenter;

namespace Main.Cti.Setting.Popup.Search
{
    public class SearchTableFieldIdComboItemsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var presenter = value as CellValuePresenter;
            var func = presenter.Field.Tag as Func<ISearchTableItem, ComboEditorItem<FieldId>[]>;
            var rootItem = presenter.Record.DataItem as ISearchTableItem;
            if (rootItem == null) return null;
            return func(rootItem);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
