/*
 * Infers one field's data type and display format from a column of spreadsheet cells fed in one at
 * a time. AddCell moves _dataType through a small set of states: the first date or number sets
 * that type, a different non-text kind later demotes the column to short text, strings make it
 * short text, and a string containing a line break makes it long text, which no later cell
 * changes. Along the way it parses each cell's custom format code to collect the most detailed
 * date format and number-format details such as decimals, currency sign, grouping, exponent and
 * percent. SetupField then writes the collected result to the field.
 */
using System;
using System.Linq;
using Aspose.Cells;
using DataStructure;

namespace Main.FileExchange.TableMaking
{
    internal class ExcelCellFormatAnalyzer
    {
        /// <summary>
        /// Null until a cell of a recognised kind is seen; stays null for a column of only empty,
        /// error or unknown cells.
        /// </summary>
        private DataType? _dataType;

        /// <summary>
        /// UpdateDateTimeFormat keeps the largest enum value seen here, so the result depends on
        /// the order of the DataFormat members.
        /// </summary>
        private DataFormat? _dateTimeFormat = null;

        private bool _hasNumberFormat = false;
        /// <summary>
        /// Largest count of zeros after a decimal point in any format seen, e.g. "0.00" then
        /// "0.000" gives 3.
        /// </summary>
        private int _numberFormatFloatingPointNumber = 0;
        /// <summary>
        /// The first currency sign found in any cell's format is kept; later signs are ignored.
        /// </summary>
        private string _numberFormatPrefixSymbol = null;
        private bool _numberFormatCommaDelimiter = false;
        private bool _numberFormatExponentNotation = false;
        private bool _numberFormatPercentageDisplay = false;
        /// <summary>
        /// Collects short text format hints; reset with SetNoneFormat when numbers, dates or
        /// booleans appear in the column.
        /// </summary>
        private readonly ShortTextFormatProcessor _shortTextFormatProcessor = new ShortTextFormatProcessor();

        private bool IsTextType()
        {
            return _dataType == DataType.ShortText ||
                _dataType == DataType.LongText;
        }

        /// <summary>
        /// False while no type is set, so the first typed cell is never treated as a conflict.
        /// </summary>
        private bool IsAnotherType(DataType dataType)
        {
            return _dataType.HasValue && _dataType.Value != dataType;
        }

        /// <summary>
        /// Demotes the column to short text with no special format, but never downgrades long text.
        /// </summary>
        private void SetNormalShortText()
        {
            if (_dataType == DataType.LongText)
                return;

            _dataType = DataType.ShortText;
            _shortTextFormatProcessor.SetNoneFormat();
        }

        /// <summary>
        /// Keeps the larger of the current and the new format, so a column mixing a date-only cell
        /// and a cell showing seconds ends up with the seconds format.
        /// </summary>
        private void UpdateDateTimeFormat(DataFormat format)
        {
            if (_dateTimeFormat.HasValue && format <= _dateTimeFormat.Value)
                return;

            _dateTimeFormat = format;
        }

        public void AddCell(Cell cell)
        {
            switch (cell.Type)
            {
                default:
                    break;
                // A date changes the type only while the column is not yet text: the first one
                // sets DateTime, and one arriving after a number turns the column into short text.
                case Aspose.Cells.CellValueType.IsDateTime:
                    if (!IsTextType())
                    {
                        if (IsAnotherType(DataType.DateTime))
                        {
                            SetNormalShortText();
                            break;
                        }

                        _dataType = DataType.DateTime;
                        DateTimeFormatProcess(cell);
                    }

                    _shortTextFormatProcessor.SetNoneFormat();
                    break;
                // Same rule as for dates: the first number sets Number, and a number after a date
                // turns the column into short text.
                case Aspose.Cells.CellValueType.IsNumeric:
                    if (!IsTextType())
                    {
                        if (IsAnotherType(DataType.Number))
                        {
                            SetNormalShortText();
                            break;
                        }

                        _dataType = DataType.Number;
                        NumberFormatProcess(cell);
                    }

                    _shortTextFormatProcessor.SetNoneFormat();
                    break;
                // Booleans have no type of their own, so they turn any non-text column into short
                // text.
                case Aspose.Cells.CellValueType.IsBool:
                    if (!IsTextType())
                        SetNormalShortText();
                    else
                        _shortTextFormatProcessor.SetNoneFormat();
                    break;
                case Aspose.Cells.CellValueType.IsString:
                    // Long text is kept once set; otherwise a string with a line break, such as
                    // "a\nb", makes the column long text, and any other string makes it short text
                    // even after numbers or dates.
                    if (_dataType != DataType.LongText)
                    {
                        if (cell.DisplayStringValue?.Contains("\n") ?? false)
                        {
                            _dataType = DataType.LongText;
                            break;
                        }

                        _dataType = DataType.ShortText;
                        ShortTextFormatProcess(cell);
                    }
                    break;
                case Aspose.Cells.CellValueType.IsError:
                // Empty, error and unknown cells leave the inference unchanged.
                case Aspose.Cells.CellValueType.IsNull:
                case Aspose.Cells.CellValueType.IsUnknown:
                    break;
            }
        }

        private void ShortTextFormatProcess(Cell cell)
        {
            var text = cell.DisplayStringValue;

            _shortTextFormatProcessor.Process(text);
        }

        /// <summary>
        /// Looks only at the first ';'-separated section of the cell's invariant custom format and
        /// scans it for format letters, skipping bracketed parts and the character after '*' or
        /// '_'. An empty, "@" or "General" format, or one with no 'd' or 'y', turns the column into
        /// short text. Example: "yyyy/mm/dd hh:mm" has 'y' and 'h' but no 's', so it gives
        /// DataFormat.DateTime.
        /// </summary>
        private void DateTimeFormatProcess(Cell cell)
        {
            var styleText = cell.GetDisplayStyle().InvariantCustom;

            if (string.IsNullOrEmpty(styleText))
            {
                SetNormalShortText();
                return;
            }

            var formatText = styleText.Split(';').First();
            if (formatText == "@" || formatText == "General")
            {
                SetNormalShortText();
                return;
            }

            var hasYear = false;
            var hasHour = false;
            var hasSecond = false;

            for (var i = 0; i < formatText.Length; i++)
            {
                switch (formatText[i])
                {
                    case '[':   // [文字列]
                        while (formatText[i] != ']')
                        {
                            if (++i >= formatText.Length)
                                break;
                        }
                        break;

                    // In a format code, the character after '*' or '_' is a fill or spacing
                    // character, so it is skipped rather than read as a format letter.
                    case '*':
                    case '_':
                        i++;
                        break;

                    // 'd' counts like 'y', so a format showing only the day still counts as a
                    // date.
                    case 'd':
                    case 'y':
                        hasYear = true;
                        break;

                    case 'h':
                        hasHour = true;
                        break;

                    case 's':
                        hasSecond = true;
                        break;

                    default:
                        break;
                }
            }

            if (hasYear)
            {
                if (hasSecond)
                    UpdateDateTimeFormat(DataFormat.DateTimeSec);
                else if (hasHour)
                    UpdateDateTimeFormat(DataFormat.DateTime);
                else
                    UpdateDateTimeFormat(DataFormat.Date);
            }
            else
            {
                SetNormalShortText();
            }
        }

        /// <summary>
        /// Collects number-format details from the first section of the cell's custom format. An
        /// empty, "@" or "General" format leaves _hasNumberFormat as it was, so the field gets a
        /// custom format only if some cell had one. Across cells the flags are only ever switched
        /// on.
        /// </summary>
        private void NumberFormatProcess(Cell cell)
        {
            var styleText = cell.GetDisplayStyle().InvariantCustom;
            if (string.IsNullOrEmpty(styleText))
                return;

            var formatText = styleText.Split(';').First();
            if (formatText == "@" || formatText == "General")
                return;

            _hasNumberFormat = true;

            for (var i = 0; i < formatText.Length; i++)
            {
                var c = formatText[i];
                switch (c)
                {
                    // Both the backslash and the yen sign map to the backslash prefix symbol.
                    case '\\':
                    case '¥':
                        if (_numberFormatPrefixSymbol == null)
                            _numberFormatPrefixSymbol = "\\";
                        break;

                    case '$': 
                        if (_numberFormatPrefixSymbol == null)
                            _numberFormatPrefixSymbol = "$";
                        break;

                    case '*':
                    case '_':
                        i++;
                        break;

                    case ',':
                        _numberFormatCommaDelimiter = true;
                        break;

                    // Counts the zeros that directly follow the point, then steps back one so the
                    // outer loop sees the next character; "#,##0.00" gives 2 decimals and also
                    // sets the comma flag.
                    case '.':
                        var number = 0;
                        while (++i < formatText.Length)
                        {
                            if (formatText[i] == '0')
                            {
                                number++;
                                continue;
                            }

                            --i;
                            break;
                        }
                        _numberFormatFloatingPointNumber = Math.Max(_numberFormatFloatingPointNumber, number);
                        break;

                    case 'E':
                    case 'e':
                        // Only "E+" or "e+" marks exponent notation; the scan then stops, so later
                        // characters in the format are not examined.
                        if (i + 1 < formatText.Length && formatText[i + 1] == '+')
                        {
                            _numberFormatExponentNotation = true;
                            return;
                        }
                        break;

                    case '%':
                        _numberFormatPercentageDisplay = true;
                        break;

                    // Skips ahead to the closing bracket so bracketed content is not read as
                    // format characters.
                    case '[':
                        while (formatText[i] != ']')
                        {
                            if (++i >= formatText.Length)
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Resets DataFormat and CustomNumberFormat first in every case, so no settings from an
        /// earlier use of the field remain; if no type was seen, the field gets the DataType
        /// default. Numbers with no custom format keep the default format, and dates with no
        /// recorded format fall back to DateTimeSec.
        /// </summary>
        public void SetupField(IField field)
        {
            field.DataType = _dataType ?? default;
            field.DataFormat = default;
            field.CustomNumberFormat = null;

            if (!_dataType.HasValue)
                return;

            switch (_dataType.Value)
            {
                case DataType.ShortText:
                    field.DataFormat = _shortTextFormatProcessor.GetShortTextFormat();
                    break;

                case DataType.Number:
                    if (_hasNumberFormat)
                    {
                        field.DataFormat = DataFormat.CustomNumber;
                        field.CustomNumberFormat = new CustomNumberFormat(
                            _numberFormatFloatingPointNumber,
                            _numberFormatPrefixSymbol,
                            _numberFormatCommaDelimiter,
                            _numberFormatExponentNotation,
                            _numberFormatPercentageDisplay);
                    }
                    break;

                case DataType.DateTime:
                    field.DataFormat = _dateTimeFormat ?? DataFormat.DateTimeSec;
                    break;

                case DataType.LongText:
                default:
                    break;
            }
        }
    }
}
