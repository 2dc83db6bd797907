/*
 * ParseResult holds either a calculation delegate or a constant value, together with the cell data
 * info and the nesting depth Layer. GetCalcFunc hands out a delegate that yields values of a
 * requested CalcValueType, wrapping the original in an element-wise converter that walks Layer
 * levels. Constants are converted once, up front, and returned from a closure. GetResultString and
 * GetDumpString build readable summaries of the result type and of a computed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using DataStructure.Conversion;
using DataStructure.Util;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    public class ParseResult
    {
        /// <summary>
        /// Left null when a constant is given; GetNotConvertFunc then serves ConstValue instead.
        /// </summary>
        private CalculationHelper.CalculationFunc CalcFunc { get; }

        public ICalculationValue ConstValue { get; }

        public CalcValueType CalcType { get;  }

        public CellDataInfo CellInfo { get; }

        /// <summary>
        /// Nesting depth of array values: 0 is a single value, 1 an array, 2 an array of arrays,
        /// and so on.
        /// </summary>
        public int Layer { get; }

        public bool HasCircularReference { get; set; }

        public bool IsConst => ConstValue != null;

        public bool IsArray => Layer > 0;

        /// <summary>
        /// CalcType is read after the optional ClearReferenceInfo call, so it reflects the cleared
        /// info.
        /// </summary>
        public ParseResult(CellDataInfo cellInfo, bool clearLinkInfo, int layer, CalculationHelper.CalculationFunc calcFunc = null, ICalculationValue constValue = null)
        {
            CalcFunc = calcFunc;
            ConstValue = constValue;
            Layer = layer;
            if (clearLinkInfo)
                cellInfo.ClearReferenceInfo();

            CellInfo = cellInfo;
            CalcType = cellInfo.GetCalcType();
        }

        /// <summary>
        /// A null request or a request matching CalcType returns the unconverted delegate. Text
        /// becomes Number or Bool by parsing. Number becomes Text by formatting with
        /// CellValueFormat, as a number or a date depending on ActualDataType. Record becomes Text
        /// through the record caption. Bool-to-Number, Bool-to-Text, Number-to-Bool and
        /// Record-to-Bool pass the value through unchanged. Requesting Record from anything else
        /// raises a parse error.
        /// </summary>
        public CalculationHelper.CalculationFunc GetCalcFunc(CalcValueType? requestType)
        {
            if (!requestType.HasValue || (requestType.Value == CalcType))
                return GetNotConvertFunc();

            switch (requestType.Value)
            {
                case CalcValueType.Number:
                    switch (CalcType)
                    {
                        case CalcValueType.Text:
                            return IsConst
                                ? GetConvertFunc(ConvertTextToNumber)
                                : TextToNumberFunc;
                        case CalcValueType.Number:
                        case CalcValueType.Bool:
                            return GetNotConvertFunc();
                    }
                    break;
                case CalcValueType.Text:
                    switch (CalcType)
                    {
                        case CalcValueType.Number:
                            switch (CellInfo.ActualDataType)
                            {
                                case DataType.Number:
                                    return IsConst
                                        ? GetConvertFunc(ConvertNumberToText)
                                        : NumberToTextFunc;
                                case DataType.DateTime:
                                    return IsConst
                                        ? GetConvertFunc(ConvertDateTimeToText)
                                        : DateTimeToTextFunc;
                                default:
                                    throw CalculationHelper.ProgramError($"想定外。ActualDataType={CellInfo.ActualDataType}");
                            }
                        case CalcValueType.Bool:
                            return GetNotConvertFunc();
                        case CalcValueType.Record:
                            // Unlike the other converters there is no precomputed constant branch,
                            // because the caption lookup needs the context's database at
                            // calculation time.
                            return RecordToTextFunc;
                    }
                    break;
                case CalcValueType.Bool:
                    switch (CalcType)
                    {
                        case CalcValueType.Number:
                        case CalcValueType.Record:
                            return GetNotConvertFunc();
                        case CalcValueType.Text:
                            return IsConst
                                ? GetConvertFunc(ConvertTextToBool)
                                : TextToBoolFunc;
                    }
                    break;
                case CalcValueType.Record:
                    throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidOperation,
                        "レコード以外のデータをレコードに変換出来ません。");
                default:
                    throw new ArgumentOutOfRangeException(nameof(requestType), requestType, null);
            }
            // Reached when an inner switch has no matching case, for example when Number is
            // requested from Record.
            throw CalculationHelper.ProgramError($"変換未実装：{CalcType}({CellInfo.ActualDataType}) --> {requestType}");
        }

        private CalculationHelper.CalculationFunc GetNotConvertFunc()
        {
            return IsConst
                ? GetConstValue
                : CalcFunc;
        }

        private ICalculationValue GetConstValue(CalculationContext context)
        {
            return ConstValue;
        }

        private ICalculationValue NumberToTextFunc(CalculationContext context)
        {
            return ConvertValue(CalcFunc(context), Layer, ConvertNumberToText);
        }

        private ICalculationValue ConvertNumberToText(ICalculationValue numValue)
        {
            return CalculationValue.Get(CellValueFormatter.ToStringDouble(numValue.Number, CellInfo.CellValueFormat));
        }

        private ICalculationValue DateTimeToTextFunc(CalculationContext context)
        {
            return ConvertValue(CalcFunc(context), Layer, ConvertDateTimeToText);
        }

        private ICalculationValue ConvertDateTimeToText(ICalculationValue dateTimeValue)
        {
            return CalculationValue.Get(CellValueFormatter.ToStringDateTime(dateTimeValue.GetDateTime(), CellInfo.CellValueFormat));
        }

        private ICalculationValue RecordToTextFunc(CalculationContext context)
        {
            return ConvertValue(IsConst ? ConstValue : CalcFunc(context), Layer, value => ConvertRecordToText(context, value));
        }

        /// <summary>
        /// An empty record id yields a null text; otherwise the text is the caption of the record
        /// looked up in the linked table.
        /// </summary>
        private ICalculationValue ConvertRecordToText(CalculationContext context, ICalculationValue recordValue)
        {
            RecordId recordId = recordValue.GetRecordId(CellInfo.LinkTableId);
            string text = null;
            if (!recordId.IsEmpty)
            {
                IRecord record = context.Db.GetTable(CellInfo.LinkTableId).GetRecord(recordId);
                text = record.GetCaptionName();
            }

            return CalculationValue.Get(text);
        }

        private ICalculationValue TextToNumberFunc(CalculationContext context)
        {
            return ConvertValue(CalcFunc(context), Layer, ConvertTextToNumber);
        }

        /// <summary>
        /// The text is normalized with StringUtility.ToHankaku and trimmed, then tried in order as
        /// a plain number, a TimeSpan in total days and a DateTime. For example, "50%" gives 0.5
        /// and "1:30" parses as 1 hour 30 minutes, giving 0.0625. Blank or unparsable text throws
        /// an ErrorValue runtime error.
        /// </summary>
        internal static ICalculationValue ConvertTextToNumber(ICalculationValue textValue)
        {
            string text = textValue.Text;
            string normalized = UtilitiesLib.Basic.StringUtility.ToHankaku(text)
                               .Trim();
            if (normalized.Length == 0)
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, $"\"{text}\" は数値に変換出来ません。");

            ICalculationValue result = ParseDoubleValue(normalized);
            if (result != null)
                return result;

            TimeSpan timeSpan;
            if (TimeSpan.TryParse(normalized, out timeSpan))
                return CalculationValue.Get(timeSpan.TotalDays);

            DateTime dateTime;
            if (DateTime.TryParse(normalized, out dateTime))
                return CalculationValue.Get(dateTime);

            throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, $"\"{text}\" は数値に変換出来ません。");
        }

        /// <summary>
        /// Needs non-empty input, which the caller guarantees. A trailing '%' and one leading
        /// symbol from DataUtility.CurrencySymbols are stripped before double.TryParse, and a
        /// percent value is divided by 100. Returns null on failure, so the caller can try the time
        /// and date formats; a lone "%" fails.
        /// </summary>
        private static ICalculationValue ParseDoubleValue(string normalizedString)
        {
            bool _IsPercentString;
            if (normalizedString[normalizedString.Length - 1] == '%')
            {
                normalizedString = normalizedString.Substring(0, normalizedString.Length - 1);
                _IsPercentString = true;
            }
            else
            {
                _IsPercentString = false;
            }

            if (normalizedString.Length > 0)
            {
                char c = normalizedString[0];
                if (DataUtility.CurrencySymbols.Contains(c))
                    normalizedString = normalizedString.Substring(1);
            }
            double value;
            if (double.TryParse(normalizedString, out value))
            {
                if (_IsPercentString)
                    value /= 100;
                return CalculationValue.Get(value);
            }

            return null;
        }

        private ICalculationValue TextToBoolFunc(CalculationContext context)
        {
            return ConvertValue(CalcFunc(context), Layer, ConvertTextToBool);
        }

        /// <summary>
        /// Case-insensitive through ToUpper, so "true" and "True" both give true. Null is treated
        /// as an empty string, and anything other than TRUE or FALSE throws an ErrorValue runtime
        /// error.
        /// </summary>
        private static ICalculationValue ConvertTextToBool(ICalculationValue textValue)
        {
            string text = textValue.Text;
            switch ((text ?? "").ToUpper())
            {
                case "TRUE":
                    return CalculationValue.Get(true);
                case "FALSE":
                    return CalculationValue.Get(false);
            }

            throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, $"\"{text}\" は論理値(BOOL)に変換出来ません。");
        }

        /// <summary>
        /// The conversion runs immediately, so a conversion error on a constant is thrown from
        /// GetCalcFunc itself rather than when the delegate is invoked.
        /// </summary>
        private CalculationHelper.CalculationFunc GetConvertFunc(Func<ICalculationValue, ICalculationValue> converterFunc)
        {
            ICalculationValue value = ConvertValue(ConstValue, Layer, converterFunc);
            return context => value;
        }

        /// <summary>
        /// Rebuilds a new array at each of the layer levels and converts only non-empty leaves;
        /// empty leaves pass through unchanged. For example, at layer 1 converting {"1", empty,
        /// "2"} from text gives {1, empty, 2}.
        /// </summary>
        private static ICalculationValue ConvertValue(ICalculationValue value, int layer, Func<ICalculationValue, ICalculationValue> converterFunc)
        {
            if (layer > 0)
            {
                layer--;
                int count = value.Count;
                var result = new ICalculationValue[value.Count];
                for (int i = 0; i < count; i++)
                {
                    ICalculationValue childValue = value.GetValue(i);
                    result[i] = ConvertValue(childValue, layer, converterFunc);
                }

                return CalculationValue.Get(result);
            }
            return value.IsEmpty ? value : converterFunc(value);
        }

        public string GetResultString(IDatabase db)
        {
            return GetResultStringInternal(this, db);
        }

        /// <summary>
        /// Joins the parts with ", ": the data type, the format if it is not None, the reference
        /// table with its field name when the table is not deleted, and single or multiple values.
        /// Depth is shown only when layer is above 1, for example "複数値(階層:2)". For constants the
        /// value is appended.
        /// </summary>
        private static string GetResultStringInternal(ParseResult parseResult, IDatabase db)
        {
            var elements = new List<string>();

            DataType actualDataType = parseResult.CellInfo.ActualDataType;
            DataFormat dataFormat = parseResult.CellInfo.CellValueFormat?.DataFormat ?? DataFormat.None;
            ReferenceRecordAccessor referenceAccessor = parseResult.CellInfo.ReferenceRecordAccessor;
            ITable refTable = db.GetTable(referenceAccessor?.TableId ?? TableId.Empty);
            IField refField = refTable.GetField(referenceAccessor?.FieldId ?? FieldId.Empty);

            int layer = parseResult.Layer;
            bool isMultiValue = layer > 0;
            bool isConst = parseResult.IsConst;

            elements.Add("データ型:" + NameAttribute.GetName(actualDataType));

            if (dataFormat != DataFormat.None)
                elements.Add("書式:" + NameAttribute.GetName(dataFormat));

            if (!refTable.IsDeleted)
                elements.Add($"参照先:{refTable.Name}"
                             + (refField != null ? $"({refField.Name})" : null));

            elements.Add(isMultiValue
                ? "複数値" + (layer > 1 ? $"(階層:{layer})" : null)
                : "単一値");

            if (isConst)
            {
                var calculationContext = new CalculationContext(null, null, null);
                // Requesting CalcType itself makes GetCalcFunc return GetConstValue, which ignores
                // the context, so the context built with null arguments is never read.
                ICalculationValue calcValue = parseResult.GetCalcFunc(parseResult.CalcType).Invoke(calculationContext);
                elements.Add("定数:" + parseResult.GetDumpString(calcValue, db));
            }

            return string.Join(", ", elements);
        }

        public string GetDumpString(ICalculationValue value, IDatabase db)
        {
            return GetDumpStringInternal(value, Layer, db);
        }

        /// <summary>
        /// Arrays are rendered recursively as "{a, b}" for each of the layer levels. An empty leaf
        /// is shown as two double quotes, text values are quoted, links become
        /// "Record.&lt;number&gt;(&lt;caption&gt;)", and data types without a case give "---".
        /// </summary>
        private string GetDumpStringInternal(ICalculationValue value, int layer, IDatabase db)
        {
            if (layer > 0)
            {
                layer--;
                var array = new string[value.Count];
                for (int i = 0; i < value.Count; i++)
                {
                    array[i] = GetDumpStringInternal(value.GetValue(i), layer, db);
                }

                return "{" + string.Join(", ", array) + "}";
            }

            if (value.IsEmpty)
                return "\"\"";

            DataType dataType = CellInfo.ActualDataType;
            ICellValueFormat format = CellInfo.CellValueFormat;
            switch (dataType)
            {
                case DataType.ShortText:
                    return @"""" + CellValueFormatter.ToStringShortText(value.Text, format, db) + @"""";
                case DataType.LongText:
                    return @"""" + CellValueFormatter.ToStringText(value.Text, null) + @"""";
                case DataType.Number:
                    return CellValueFormatter.ToStringDouble(value.Number, format);
                case DataType.DateTime:
                    return CellValueFormatter.ToStringDateTime(value.GetDateTime(), format);
                case DataType.TableLink:
                case DataType.AutoLink:
                    TableId linkTableId = CellInfo.LinkTableId;
                    ITable table = db.GetTable(linkTableId);
                    RecordId recordId = value.GetRecordId(linkTableId);
                    string caption = table.GetRecord(recordId).GetCaptionName();
                    return $"Record.{value.Number}({caption})";
                case DataType.Bool:
                    return value.Bool ? "TRUE" : "FALSE";
            }

            return "---";
        }
    }
}
