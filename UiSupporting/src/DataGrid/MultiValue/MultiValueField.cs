using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.MultiValue
{
    /// <summary>
    /// Grid columns of multi-value fields (other than links): the cell shows the values joined by
    /// ", " and may be typed into only while it holds at most one value, which typing replaces;
    /// more values are edited in the multi-value editor.
    /// </summary>
    class MultiValueField
    {
        private const string Separator = ", ";

        public void SetupMultiValue(Field uiField, int fieldIndex, IField field, bool useImeMode)
        {
            uiField.Converter = new MultiValueConverter(field);
            uiField.Settings.EditAsType = typeof(string);
            uiField.Settings.EditorType = typeof(XamTextEditor);
            if (useImeMode)
            {
                var style = ControlUtility.NewStyle<XamTextEditor>();
                style.SetImeStyle(field);
                uiField.Settings.EditorStyle = style;
            }
        }

        /// <summary>
        /// On entering edit mode: a cell with several values is read-only in place.
        /// </summary>
        public void StartEditing(Cell cell, IField dbField)
        {
            var editor = CellValuePresenter.FromCell(cell)?.Editor;
            if (editor == null)
                return;
            editor.IsReadOnly = cell.Value is Array array && array.Length > 1;
        }

        private class MultiValueConverter : IValueConverter
        {
            private readonly IField _field;

            public MultiValueConverter(IField field)
            {
                _field = field;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!(value is Array array))
                    return value;
                return string.Join(Separator, array.Cast<object>().Select(item => Format(item, culture)));
            }

            private string Format(object item, CultureInfo culture)
            {
                if (item is double number && _field.GetDisplayNumberFunc() is Func<double, string> toText)
                    return toText(number);
                return System.Convert.ToString(item, culture);
            }

            /// <summary>The typed text as the only value (none when empty).</summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var text = value as string;
                if (string.IsNullOrEmpty(text))
                    return null;
                var cellType = _field.GetCellType();
                object single;
                if (cellType == typeof(string))
                    single = text;
                else if (cellType == typeof(double) && double.TryParse(text, NumberStyles.Any, culture, out var number))
                    single = number;
                else if (cellType == typeof(DateTime) && DateTime.TryParse(text, culture, DateTimeStyles.None, out var dateTime))
                    single = dateTime;
                else
                    return Binding.DoNothing;
                var result = Array.CreateInstance(cellType, 1);
                result.SetValue(single, 0);
                return result;
            }
        }
    }
}
