using System;
using DataStructure;
using DataStructure.Util;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// This accumulates the texts of one column of a delimited file and settles on a single data
    /// type and format, in the same way as ExcelCellFormatAnalyzer does for cells: conflicting
    /// types degrade the column to short text, and a multi-line text makes it long text for good.
    /// Empty texts say nothing about the type.
    /// </summary>
    internal class TextFormatAnalyzer
    {
        private DataType? _dataType;

        private DataFormat? _dateTimeFormat;

        private readonly ShortTextFormatProcessor _shortTextFormatProcessor = new ShortTextFormatProcessor();

        public void AddText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || _dataType == DataType.LongText)
                return;

            if (text.Contains("\n"))
            {
                _dataType = DataType.LongText;
                return;
            }

            var dataType = GetDataType(text.Trim());
            if (dataType != DataType.ShortText && (!_dataType.HasValue || _dataType.Value == dataType))
            {
                _dataType = dataType;
                if (dataType == DataType.DateTime)
                    UpdateDateTimeFormat(text);
                _shortTextFormatProcessor.SetNoneFormat();
                return;
            }

            // A text that is no number or date, or a type other than the one seen so far, makes
            // the column short text.
            if (_dataType.HasValue && _dataType.Value != DataType.ShortText)
                _shortTextFormatProcessor.SetNoneFormat();
            _dataType = DataType.ShortText;
            _shortTextFormatProcessor.Process(text);
        }

        private static DataType GetDataType(string text)
        {
            // Digits with a leading zero (codes, telephone numbers) would lose the zero as
            // numbers, so they stay text.
            if (text.Length > 1 && text[0] == '0' && char.IsDigit(text[1]))
                return DataType.ShortText;

            if (DataUtility.Convert(text, out double _))
                return DataType.Number;

            if (HasDatePart(text) && DataUtility.Convert(text, out DateTime _))
                return DataType.DateTime;

            return DataType.ShortText;
        }

        /// <summary>
        /// Only texts with a year, month and day separated by '/' or '-' (or written with 年月日)
        /// count as dates; a bare time or other text that DateTime happens to parse does not.
        /// </summary>
        private static bool HasDatePart(string text)
        {
            return text.Split('/', '-').Length >= 3 || text.Contains("年");
        }

        private void UpdateDateTimeFormat(string text)
        {
            DataFormat format;
            var colonCount = text.Split(':').Length - 1;
            if (colonCount >= 2)
                format = DataFormat.DateTimeSec;
            else if (colonCount == 1 || text.Contains("時"))
                format = DataFormat.DateTime;
            else
                format = DataFormat.Date;

            // The column keeps the most detailed format seen across its texts.
            if (_dateTimeFormat.HasValue && format <= _dateTimeFormat.Value)
                return;
            _dateTimeFormat = format;
        }

        public void SetupField(IField field)
        {
            // The field is reset first so that no format from an earlier setup survives.
            field.DataType = _dataType ?? DataType.ShortText;
            field.DataFormat = default;
            field.CustomNumberFormat = null;

            switch (field.DataType)
            {
                case DataType.ShortText:
                    field.DataFormat = _shortTextFormatProcessor.GetShortTextFormat();
                    break;

                case DataType.DateTime:
                    field.DataFormat = _dateTimeFormat ?? DataFormat.DateTimeSec;
                    break;
            }
        }
    }
}
