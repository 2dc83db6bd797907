/*
 * Turns one record's value into an array of cell values plus an optional style adjustment for an
 * Aspose.Cells cell. The value comes either from a calculated custom item or from a plain field.
 * Each constructor normalizes the raw value through GetObjectArray, so Values is null for a null
 * value and otherwise holds one or more entries. Date-time values set _cellFormatter, which
 * FormatCell later applies to the target cell's style.
 */
using System;
using Aspose.Cells;
using DataStructure;
using DataStructure.Calculation;
using Main.Output.CustomItem;

namespace Main.Output.Mapping
{
    internal class MappingCellData
    {
        private readonly IRecord _record;
        private readonly DataFormat _dataFormat;
        private readonly TableId _linkTableId;
        private Action<Style> _cellFormatter;

        public object[] Values { get; }

        public MappingCellData(IRecord record, CustomItemInfo customItemInfo, CalculationContextInfo info)
        {
            _record = record;
            var rawValue = customItemInfo.CalculateCellValue(record, info);
            var calcProperty = customItemInfo.GetCalculationProperty();
            _linkTableId = calcProperty.LinkTableId;
            Values = GetObjectArray(rawValue);
            // Runs only after _record and _linkTableId are set, because link types look up the
            // linked table through them; it rewrites the entries of Values in place.
            ConvertToCellData(Values, calcProperty.ActualDataType);
            _dataFormat = customItemInfo.DataFormat;
        }

        /// <summary>
        /// Field path: link values already arrive as display strings from GetRecordCell, so no link
        /// conversion step runs here.
        /// </summary>
        public MappingCellData(IRecord record, IField field)
        {
            _record = record;
            Values = GetValues(record, field);
            _dataFormat = field.DataFormat;
        }

        private object[] GetValues(IRecord record, IField field)
        {
            var rawValue = GetRecordCell(record, field);
            return GetObjectArray(rawValue);
        }

        /// <summary>
        /// A null value gives null, an array is copied into a new object[] (an int[] becomes boxed
        /// objects), and any other value becomes a one-element array.
        /// </summary>
        private object[] GetObjectArray(object obj)
        {
            if (obj == null) return null;
            if (obj is Array array)
            {
                object[] array2 = new object[array.Length];
                Array.Copy(array, array2, array.Length);
                return array2;
            }

            return new[] {obj};
        }

        private void ConvertToCellData(object[] values, DataType actualDataType)
        {
            if (values == null) return;

            switch (actualDataType)
            {
                case DataType.DateTime:
                    _cellFormatter = FormatDateTime;
                    break;
                case DataType.TableLink:
                case DataType.AutoLink:
                    var linkTable = _record.GetDatabase().GetTable(_linkTableId);
                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = GetRecordIdDisplayString(values[i], linkTable);
                    }

                    break;
            }
        }

        /// <summary>
        /// A RecordId becomes the caption of that record in the linked table; null or any other
        /// value becomes null.
        /// </summary>
        private static object GetRecordIdDisplayString(object value, ITable linkTable)
        {
            if (value == null) return null;
            if (value is RecordId recordId)
            {
                return linkTable.GetRecord(recordId).GetCaptionName();
            }

            return null;
        }

        /// <summary>
        /// Text, link and id fields come back as display strings, while numbers and dates stay raw
        /// so the cell keeps its type; other types yield null.
        /// </summary>
        private object GetRecordCell(IRecord record, IField field)
        {
            switch (field.GetActualDataType())
            {
                case DataType.ShortText:
                case DataType.LongText:
                case DataType.AutoLink:
                case DataType.TableLink:
                    return record.GetCellDisplayStrings(field.Id);

                case DataType.Number:
                    return record.GetCell(field.Id);

                case DataType.DateTime:
                    _cellFormatter = FormatDateTime;
                    return record.GetCell(field.Id);

                default:
                    return null;
            }
        }

        private void FormatDateTime(Style style)
        {
            // Sets the format only when the cell has neither a built-in number format (Number 0)
            // nor a custom one, so a format already on the cell is kept.
            if (style.Number == 0 && string.IsNullOrEmpty(style.Custom))
                style.Custom = DataFormatDefines.GetExcelFormat(_dataFormat);
        }

        /// <summary>
        /// Does nothing for values that need no formatting; otherwise the style is read, adjusted
        /// and set back onto the cell.
        /// </summary>
        public void FormatCell(Cell cell)
        {
            if (_cellFormatter == null) return;

            var style = cell.GetStyle();
            _cellFormatter.Invoke(style);
            cell.SetStyle(style);
        }
    }
}
