/*
 * Shared building blocks for the built-in formula functions: argument-count checks, result cell
 * formats, value wrappers, and the layer-based walk over nested array arguments. A function parser
 * gets its argument values, wraps the per-element work in a calculation delegate built on
 * ArrayConvert, and passes that delegate to GetParseResultForFunction. When every argument is
 * constant, that delegate runs once at parse time; otherwise it is kept for calculation. In
 * ArrayConvert and ArrayTraverse, layer is the nesting depth of array values: each level removes
 * one array level, and layer 0 means a single scalar.
 */
using System;
using System.Linq;

namespace DataStructure.Calculation.Function
{
    internal static class FunctionHelper
    {
        /// <summary>
        /// Return-type labels written the same way as the return text of FunctionUsage; each has a
        /// twin with a trailing *, the form that IsBlank's usage text uses.
        /// </summary>
        public static class Ret
        {
            public const string 文字列 = "文字列";
            public const string 文字列s = "文字列*";
            public const string 数値 = "数値";
            public const string 数値s = "数値*";
            public const string 日付 = "日付";
            public const string 日付s = "日付*";
            public const string 日時 = "日時";
            public const string 日時s = "日時*";
            public const string 論理値 = "論理値(BOOL)";
            public const string 論理値s = "論理値(BOOL)*";
        }


        /// <summary>
        /// When all arguments are constant, calcFunc runs here with a null context and its value
        /// becomes a constant parse result, so calcFunc must not touch the context in that case;
        /// otherwise the delegate is kept and runs at calculation time. forcedCalculation skips the
        /// parse-time run, which Error needs so that its exception is raised during calculation
        /// rather than while parsing.
        /// </summary>
        public static ParseResult GetParseResultForFunction(CalculationHelper.CalculationFunc calcFunc, CellDataInfo cellInfo, int layer, FunctionArgs args, bool forcedCalculation = false)
        {
            if (args.IsAllConstParam && !forcedCalculation)
            {
                return ParserHelper.GetParseResultConst(calcFunc(null), cellInfo, layer);
            }
            return ParserHelper.GetParseResultFunc(calcFunc, cellInfo, layer);
        }

        public static void ParamCountCheck(string identifier, int actual, int expected)
        {
            if (actual != expected)
            {
                throw ParserHelper.ArgumentParseError($"関数 {identifier} は {expected} 個の引数が必要です。(現在 {actual} 個)", null);
            }
        }

        /// <summary>
        /// Applies the attribute's three limits in turn: exact count, minimum, then maximum. A
        /// negative limit skips its check. Example: ParamMin 0 and ParamMax 1 with 2 arguments
        /// passes the first two checks and fails the maximum check.
        /// </summary>
        public static void ParamCountCheck(string identifier, int actual, FunctionAttribute attribute)
        {
            int expected;

            expected = attribute.ParamCount;
            if (expected >= 0 && actual != expected)
            {
                throw ParserHelper.ArgumentParseError($"関数 {identifier} は {expected} 個の引数が必要です。(現在 {actual} 個)", null);
            }

            expected = attribute.ParamMin;
            if (expected >= 0 && actual < expected)
            {
                throw ParserHelper.ArgumentParseError($"関数 {identifier} は {expected} 個以上の引数が必要です。(現在 {actual} 個)", null);
            }

            expected = attribute.ParamMax;
            if (expected >= 0 && expected < actual)
            {
                throw ParserHelper.ArgumentParseError($"関数 {identifier} は {expected} 個以下の引数が必要です。(現在 {actual} 個)", null);
            }
        }

        public static CellDataInfo CellInfo(DataType actualDataType, ICellValueFormat cellValueFormat = null)
        {
            return CellDataInfo.Get(actualDataType, cellValueFormat, null);
        }

        /// <summary>
        /// A null count gives a plain number format. Otherwise the count becomes the first argument
        /// of a CustomNumberFormat, with negatives raised to 0, so -2 and 0 build the same format.
        /// </summary>
        public static CellDataInfo GetNumberCellInfo(int? floatingPointNumber)
        {
            if (!floatingPointNumber.HasValue)
            {
                return CellInfo(DataType.Number, null);
            }

            var floatingPointNum = Math.Max(floatingPointNumber.Value, 0);
            var cellValueFormat = new CellValueFormat()
            {
                DataFormat = DataFormat.CustomNumber,
                CustomNumberFormat = new CustomNumberFormat(floatingPointNum, null, false, false, false),
            };
            return CellInfo(DataType.Number, cellValueFormat);
        }

        public static ICalculationValue EmptyValue() => CalculationValue.GetEmpty();

        public static ICalculationValue Value(int i) => CalculationValue.Get((double)i);

        public static ICalculationValue Value(double d) => CalculationValue.Get(d);

        public static ICalculationValue Value(DateTime dateTime) => CalculationValue.Get(dateTime);

        public static ICalculationValue Value(string text) => CalculationValue.Get(text);

        public static ICalculationValue Value(RecordId recordId) => CalculationValue.Get(recordId);

        public static ICalculationValue Value(bool b) => CalculationValue.Get(b);

        public static ICalculationValue Value(ICalculationValue[] values) => CalculationValue.Get(values);

        /// <summary>
        /// Evaluates every argument with the context and flattens each one by its own layer, so
        /// arguments of different depths can be mixed; action receives every scalar in argument
        /// order.
        /// </summary>
        public static void ArrayTraverse(CalculationContext context, FunctionArgValues argValues, Action<ICalculationValue> action)
        {
            foreach (var argValue in argValues.ArgValues)
            {
                var value = argValue.Func(context);
                var layer = argValue.ParamResult.Layer;

                ArrayTraverse(value, layer, action);
            }
        }

        /// <summary>
        /// Recurses one array level per layer and calls action only at layer 0. Example: layer 2
        /// with a value of 2 arrays of 3 items each calls action 6 times; at layer 0 the value
        /// itself is passed, array or not.
        /// </summary>
        public static void ArrayTraverse(ICalculationValue value, int layer, Action<ICalculationValue> action)
        {
            if (layer == 0)
            {
                action(value);
                return;
            }

            layer--;
            for (int i = 0, n = value.Count; i < n; i++)
            {
                ArrayTraverse(value.GetValue(i), layer, action);
            }
        }

        /// <summary>
        /// If any argument at a bottom-level position is empty, that position yields an empty value
        /// instead of calling func.
        /// </summary>
        public static ICalculationValue ArrayConvertWidhEmptyCheck(CalculationContext context, FunctionArgValues argValues, Func<ICalculationValue[], ICalculationValue> func)
        {
            return ArrayConvert(context, argValues, func, HasEmptyValue);
        }

        public static ICalculationValue ArrayConvert(CalculationContext context, FunctionArgValues argValues, Func<ICalculationValue[], ICalculationValue> func, Func<ICalculationValue[], bool> noCalcCheckFunc = null)
        {
            var argValueArray = argValues.ArgValues;
            int count = argValueArray.Length;
            int maxLayer = argValues.MaxLayer;
            ICalculationValue[] values = new ICalculationValue[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = argValueArray[i].Func(context);
            }

            return ArrayConvert(values, maxLayer, func, noCalcCheckFunc);
        }

        /// <summary>
        /// Each layer takes the largest Count among the values and calls GetValue(i) on every value
        /// for each index, recursing until layer 0, where func gets one scalar per argument.
        /// Example: maxLayer 1 with [1,2,3] and [10,20] gives Count 3 and three func calls,
        /// collected into a 3-item array value. innerValues is reused for every index, so func must
        /// not keep the array it is given after returning.
        /// </summary>
        public static ICalculationValue ArrayConvert(ICalculationValue[] values, int maxLayer, Func<ICalculationValue[], ICalculationValue> func, Func<ICalculationValue[], bool> noCalcCheckFunc = null)
        {
            if (maxLayer == 0)
            {
                if (noCalcCheckFunc != null && noCalcCheckFunc(values))
                {
                    return EmptyValue();
                }
                return func(values);
            }

            maxLayer--;
            int maxCount = GetMaxCount(values);
            var innerValues = new ICalculationValue[values.Length];
            ICalculationValue[] results = new ICalculationValue[maxCount];
            for (int i = 0; i < maxCount; i++)
            {
                for (int j = 0; j < values.Length; j++)
                {
                    innerValues[j] = values[j].GetValue(i);
                }
                results[i] = ArrayConvert(innerValues, maxLayer, func, noCalcCheckFunc);
            }

            return Value(results);
        }

        /// <summary>
        /// These checks index directly, so they need at least one or two argument elements.
        /// </summary>
        public static bool Is1stArgEmpty(ICalculationValue[] values) => values[0].IsEmpty;

        public static bool Is1st2ndArgEmpty(ICalculationValue[] values) => (values[0].IsEmpty || values[1].IsEmpty);

        private static bool HasEmptyValue(ICalculationValue[] values) => values.Any(value => value.IsEmpty);

        /// <summary>
        /// Zero arguments give 0 here, so ArrayConvert returns an empty array value instead of
        /// calling Max, which throws on an empty sequence.
        /// </summary>
        private static int GetMaxCount(ICalculationValue[] values)
        {
            if (values.Length == 0)
            {
                return 0;
            }

            return values.Max(v => v.Count);
        }

        /// <summary>
        /// Stops at the first false scalar. An array with no items at a layer above 0 counts as all
        /// true, and IsAllFalse below treats it the same way.
        /// </summary>
        public static bool IsAllTrue(ICalculationValue values, int layer)
        {
            if (layer == 0)
            {
                return values.Bool;
            }

            layer--;
            for (int i = 0, n = values.Count; i < n; i++)
            {
                if (!IsAllTrue(values.GetValue(i), layer))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsAllFalse(ICalculationValue values, int layer)
        {
            if (layer == 0)
            {
                return !values.Bool;
            }

            layer--;
            for (int i = 0, n = values.Count; i < n; i++)
            {
                if (!IsAllFalse(values.GetValue(i), layer))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Number arguments with the empty check: an empty input gives an empty result instead of
        /// calling mathFunc, and only the first argument is read.
        /// </summary>
        public static ParseResult ParseMathFunc(FunctionArgs args, Func<double, double> mathFunc)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Number);
            return GetParseResultForFunction(context =>
            {
                return ArrayConvertWidhEmptyCheck(context, argValues, array =>
                {
                    var value0 = array[0].Number;
                    return Value(mathFunc(value0));
                });
            }, CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        public static ParseResult ParseMathFunc2(FunctionArgs args, Func<double, double, double> mathFunc, int? ketaArgIndex = null)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Number);

            // When ketaArgIndex is set and that argument is a constant single value, its number
            // sets the format's count, truncated toward zero by the cast to int?, so 2.7 gives 2.
            // A non-constant argument yields null and a plain number format.
            var dataInfo = GetNumberCellInfo((int?)(ketaArgIndex.HasValue ? argValues.GetConstSingleValue(ketaArgIndex.Value)?.Number : null));

            return GetParseResultForFunction(context =>
            {
                return ArrayConvertWidhEmptyCheck(context, argValues, array =>
                {
                    var value0 = array[0].Number;
                    var value1 = array[1].Number;
                    return Value(mathFunc(value0, value1));
                });
            }, dataInfo, argValues.MaxLayer, args);
        }

        public static ParseResult ParseMathFunc3(FunctionArgs args, Func<double, double, double, double> mathFunc, int? ketaArgIndex = null)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Number);

            var dataInfo = GetNumberCellInfo((int?)(ketaArgIndex.HasValue ? argValues.GetConstSingleValue(ketaArgIndex.Value)?.Number : null));

            return GetParseResultForFunction(context =>
            {
                return ArrayConvertWidhEmptyCheck(context, argValues, array =>
                {
                    var value0 = array[0].Number;
                    var value1 = array[1].Number;
                    var value2 = array[2].Number;
                    return Value(mathFunc(value0, value1, value2));
                });
            }, dataInfo, argValues.MaxLayer, args);
        }

        /// <summary>
        /// Unlike the math helpers, this uses no empty check, so empty inputs reach stringFunc
        /// through their Text value.
        /// </summary>
        public static ParseResult ConvertStringFunc(FunctionArgs args, Func<string, string> stringFunc)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Text);
            return GetParseResultForFunction(context =>
            {
                return ArrayConvert(context, argValues, array =>
                {
                    var value = array[0].Text;
                    return Value(stringFunc(value));
                });
            }, CellInfo(DataType.ShortText), argValues.MaxLayer, args);
        }

        /// <summary>
        /// Parameters with an unspecified type are skipped. The first typed one is the reference,
        /// and each later typed one must share its data type; when the reference is TableLink or
        /// AutoLink, it must also share its LinkTableId. Example: Number, unspecified, Number
        /// passes and returns the first Number info, while Number then ShortText throws. If none is
        /// typed, the first parameter's info is returned, so at least one parameter is required
        /// because First throws on an empty array.
        /// </summary>
        public static CellDataInfo GetResultCellDataInfo(string identifier, string argName, params ParseResult[] paramResults)
        {
            CellDataInfo checkCellDataInfo = null;
            bool isRecordLink = false;
            foreach (var paramResult in paramResults)
            {
                var cellInfo = paramResult.CellInfo;
                if (cellInfo.IsDataTypeUnspecified)
                {
                    continue;
                }

                if (checkCellDataInfo != null)
                {
                    if (checkCellDataInfo.ActualDataType != cellInfo.ActualDataType)
                    {
                        throw ParserHelper.ArgumentParseError($"関数 {identifier} の{argName}にはすべて同じデータ型の値を指定する必要があります。", null);
                    }
                    if (isRecordLink && cellInfo.LinkTableId != checkCellDataInfo.LinkTableId)
                    {
                        throw ParserHelper.ArgumentParseError($"関数 {identifier} の{argName}がレコードの場合、所属するテーブルがすべて同じになるレコードを指定する必要があります。", null);
                    }
                }
                else
                {
                    checkCellDataInfo = cellInfo;
                    if (cellInfo.ActualDataType == DataType.TableLink || cellInfo.ActualDataType == DataType.AutoLink)
                    {
                        isRecordLink = true;
                    }
                }
            }

            return checkCellDataInfo ?? paramResults.First().CellInfo;
        }
    }
}
