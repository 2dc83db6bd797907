/*
 * Implements spreadsheet-style statistical functions: average, value and blank counts, maximum,
 * minimum, median, k-th smallest or largest, variance and standard deviation. Each public entry
 * point collects its arguments up front and hands FunctionHelper.GetParseResultForFunction a
 * closure that computes the result for a calculation context. Inside that closure,
 * FunctionHelper.ArrayTraverse feeds each argument value, including array elements, to a local
 * callback that accumulates into variables declared in the closure, so nothing carries over
 * between evaluations. The "B" variants pass allowEmpty = true so blanks are included rather than
 * skipped, and COUNTIF/COUNTIFS only raise a syntax error that explains how to use COUNT with IF.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Calculation.Function
{
    /// <summary>
    /// 統計関数群。
    /// </summary>
    [FunctionCategory(FunctionCategory.Statistics)]
    class StatisticsFunctions
    {
        #region Public

        /// <summary>
        /// [平均] 数値の平均 (または時刻の平均)。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("平均", "数値1*, [数値2*], ...", "数値", "空白を除く数値の平均値を返します。", true)]
        public static ParseResult Average(FunctionArgs args)
        {
            // Blanks are skipped, so they change neither the sum nor the divisor: the values 2,
            // blank, 4 give 6 / 2 = 3.
            return AverageInternal(args, false);
        }

        /// <summary>
        /// [平均(空白含む)] 数値の平均 (または時刻の平均)。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("平均(空白含む)", "数値1*, [数値2*], ...", "数値", "空白は 0 と見なし、数値の平均値を返します。", true)]
        public static ParseResult AverageB(FunctionArgs args)
        {
            // Blanks are included in the divisor; if a blank's Number is 0, as the usage text
            // says, then 2, blank, 4 give 6 / 3 = 2.
            return AverageInternal(args, true);
        }

        /// <summary>
        /// 平均。
        /// </summary>
        private static ParseResult AverageInternal(FunctionArgs args, bool allowEmpty)
        {
            // Type checking and cell-info lookup run outside the closure, when the function result
            // is built, not inside each evaluation.
            args.VerifyNumberType();
            // The result type is derived from the parameter results, unlike the count and variance
            // functions, which fix it to Number; this is how an average of times can stay a time,
            // as the summary says.
            var cellInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "数値", args.ParamResults);
            FunctionArgValues values = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The counters live inside the closure, so each evaluation starts again from zero.
                int num = 0;
                double sum = 0;
                Action<ICalculationValue> func = value =>
                {
                    // With allowEmpty false, a blank returns before being counted, so it affects
                    // neither num nor sum.
                    if (!allowEmpty && value.IsEmpty) return;
                    num++;
                    sum += value.Number;
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                // If every value was skipped, num is 0, and returning empty here avoids 0 / 0,
                // which would give NaN.
                if (num == 0) return FunctionHelper.EmptyValue();
                return FunctionHelper.Value(sum / num);
            }, cellInfo, 0, args);
        }

        /// <summary>
        /// [値の個数] 空白を除く、配列や引数リスト内の値の個数。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("値の個数", "値1*, [値2*], ...", "数値", "空白を除く値の個数を返します。値が配列の場合は配列内の値の個数となります。", true)]
        public static ParseResult Count(FunctionArgs args)
        {
            return CountInternal(args, false);
        }

        /// <summary>
        /// [値の個数(空白含む)] 空白を含む、配列や引数リスト内の値の個数。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("値の個数(空白含む)", "値1*, [値2*], ...", "数値", "空白も含む値の個数を返します。値が配列の場合は配列内の値の個数となります。", true)]
        public static ParseResult CountB(FunctionArgs args)
        {
            return CountInternal(args, true);
        }

        /// <summary>
        /// [値の個数]
        /// </summary>
        private static ParseResult CountInternal(FunctionArgs args, bool allowEmpty)
        {
            // No number type is requested, so values of any type are counted, not just numbers.
            FunctionArgValues values = args.GetArgValues(true);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                int count = 0;
                Action<ICalculationValue> func = value =>
                {
                    if (!allowEmpty && value.IsEmpty) return;
                    count++;
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                // A count of zero is returned as the number 0, not as empty like Average.
                return FunctionHelper.Value(count);
            }, FunctionHelper.CellInfo(DataType.Number), 0, args);
        }

        /// <summary>
        /// [空白の個数] 値が空白の個数。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("空白の個数", "値1*, [値2*], ...", "数値", "空白の個数を返します。値が配列の場合は配列内の空白の個数となります。", true)]
        public static ParseResult CountBlank(FunctionArgs args)
        {
            FunctionArgValues values = args.GetArgValues(true);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                int count = 0;
                Action<ICalculationValue> func = value =>
                {
                    // Only blanks are counted here, so this is the complement of Count over the
                    // same arguments.
                    if (value.IsEmpty) count++;
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                return FunctionHelper.Value(count);
            }, FunctionHelper.CellInfo(DataType.Number), 0, args);
        }

        /// <summary>
        /// The same text serves as the usage description and as the thrown error message, so help
        /// and error always match.
        /// </summary>
        private const string CountIfHelp = "COUNTIF 関数はありません。COUNT(IF(条件, 1, \"\")) のように COUNT と IF を組み合わせて下さい。";

        /// <summary>
        /// [条件付き個数]
        /// </summary>
        [Function()]
        [FunctionUsage("条件付き個数", "", "", CountIfHelp)]
        public static ParseResult CountIf(FunctionArgs args)
        {
            // This always throws; the function exists only so that the name is recognized and
            // points the user to COUNT with IF.
            throw ParserHelper.SyntaxParseError(CountIfHelp, null);
        }

        private const string CountIfsHelp = "COUNTIFS 関数はありません。COUNT(IF(AND(条件1, 条件2), 1, \"\")) のように COUNT, IF, AND を組み合わせて下さい。";

        /// <summary>
        /// [複数条件付き個数]
        /// </summary>
        [Function()]
        [FunctionUsage("複数条件付き個数", "", "", CountIfsHelp)]
        public static ParseResult CountIfs(FunctionArgs args)
        {
            // This always throws, just like CountIf, but with the AND-based hint.
            throw ParserHelper.SyntaxParseError(CountIfsHelp, null);
        }

        /// <summary>
        /// [大きい順位] 指定した配列の n 番目に大きな値。
        /// </summary>
        [Function(ParamCount = 2)]
        [FunctionUsage("大きい順位", "配列*, 順位", "数値", "配列の中から指定した順位番目に大きな値を返します。", true)]
        public static ParseResult Large(FunctionArgs args)
        {
            // With isSmall false, the rank is counted from the top of the sorted list.
            return SmallOrLargeInternal(args, false);
        }

        /// <summary>
        /// [最大値] 最大値。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("最大値", "数値1*, [数値2*], ...", "数値", "引数の中で最大値を返します。引数が日時の場合は最も新しい日時を返します。", true)]
        public static ParseResult Max(FunctionArgs args)
        {
            return MaxInternal(args, false);
        }

        /// <summary>
        /// [最大値(空白含む)] 最大値。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("最大値(空白含む)", "数値1*, [数値2*], ...", "数値", "空白は 0 と見なし、引数の中で最大値を返します。引数が日時の場合は最も新しい日時を返します。", true)]
        public static ParseResult MaxB(FunctionArgs args)
        {
            return MaxInternal(args, true);
        }

        /// <summary>
        /// 最大値。
        /// </summary>
        private static ParseResult MaxInternal(FunctionArgs args, bool allowEmpty)
        {
            args.VerifyNumberType();
            var cellInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "数値", args.ParamResults);
            FunctionArgValues values = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // Starting at negative infinity lets the first counted value replace it; if it is
                // still negative infinity after the traversal, no value was counted and the result
                // is empty.
                double max = double.NegativeInfinity;
                Action<ICalculationValue> func = value =>
                {
                    if (!allowEmpty && value.IsEmpty) return;
                    // The strict comparison means equal values leave max unchanged.
                    if (max < value.Number) max = value.Number;
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                return double.IsNegativeInfinity(max) ? FunctionHelper.EmptyValue() : FunctionHelper.Value(max);
            }, cellInfo, 0, args);
        }

        /// <summary>
        /// [中央値] 中央値。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("中央値", "数値1*, [数値2*], ...", "数値", "引数リストに含まれる数値の中央値を返します。数値の個数が偶数である場合、中央に位置する 2 つの数値の平均になります。", true)]
        public static ParseResult Median(FunctionArgs args)
        {
            args.VerifyNumberType();
            var cellInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "数値", args.ParamResults);
            FunctionArgValues values = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var list = new List<double>();
                Action<ICalculationValue> func = value =>
                {
                    // Median always skips blanks, because it has no variant that includes them.
                    if (value.IsEmpty) return;
                    list.Add(value.Number);
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                int num = list.Count;
                if (num == 0) return FunctionHelper.EmptyValue();
                list.Sort();
                // For example, sorted [1, 3, 5, 9] gives num 4 and mid 2, so the even branch
                // returns (3 + 5) / 2 = 4, while [1, 3, 5] gives mid 1 and returns 3.
                int mid = num / 2;
                if (num % 2 != 0) return FunctionHelper.Value(list[mid]);
                return FunctionHelper.Value((list[mid - 1] + list[mid]) / 2);
            }, cellInfo, 0, args);
        }

        /// <summary>
        /// [最小値] 最小値。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("最小値", "数値1*, [数値2*], ...", "数値", "引数の中で最小値を返します。引数が日時の場合は最も古い日時を返します。", true)]
        public static ParseResult Min(FunctionArgs args)
        {
            return MinInternal(args, false);
        }

        /// <summary>
        /// [最小値(空白含む)] 最小値。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("最小値(空白含む)", "数値1*, [数値2*], ...", "数値", "空白は 0 と見なし、引数の中で最小値を返します。引数が日時の場合は最も古い日時を返します。", true)]
        public static ParseResult MinB(FunctionArgs args)
        {
            return MinInternal(args, true);
        }

        /// <summary>
        /// 最小値。
        /// </summary>
        private static ParseResult MinInternal(FunctionArgs args, bool allowEmpty)
        {
            args.VerifyNumberType();
            var cellInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "数値", args.ParamResults);
            FunctionArgValues values = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // This mirrors MaxInternal: positive infinity means no value was counted, so the
                // result is empty.
                double min = double.PositiveInfinity;
                Action<ICalculationValue> func = value =>
                {
                    if (!allowEmpty && value.IsEmpty) return;
                    if (min > value.Number) min = value.Number;
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                return double.IsPositiveInfinity(min) ? FunctionHelper.EmptyValue() : FunctionHelper.Value(min);
            }, cellInfo, 0, args);
        }

        /// <summary>
        /// [小さい順位] 指定した配列の n 番目に小さな値。
        /// </summary>
        [Function(ParamCount = 2)]
        [FunctionUsage("小さい順位", "配列*, 順位", "数値", "配列の中から指定した順位番目に小さな値を返します。", true)]
        public static ParseResult Small(FunctionArgs args)
        {
            return SmallOrLargeInternal(args, true);
        }

        /// <summary>
        /// 小さい・大きい順位の値。
        /// </summary>
        private static ParseResult SmallOrLargeInternal(FunctionArgs args, bool isSmall)
        {
            args.VerifyNumberType();
            // The result takes the cell info of the array parameter directly, so the selected
            // element keeps the array's type.
            CellDataInfo cellInfo = args.ParamResults[0].CellInfo;
            // Only parameter 0 is read as an array; parameter 1 is read as a single rank value.
            var arrFunc = args.GetParamCalcFunc(0, true, CalcValueType.Number);
            int arrLayer = args.ParamResults[0].Layer;
            var numFunc = args.GetParamCalcFunc(1, false, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var list = new List<double>();
                var value = arrFunc(context);
                Action<ICalculationValue> func = val =>
                {
                    if (val.IsEmpty) return;
                    list.Add(val.Number);
                };
                // This overload walks one already-evaluated value down to the array parameter's
                // layer, instead of the whole argument list.
                FunctionHelper.ArrayTraverse(value, arrLayer, func);
                // An array with no non-blank values returns empty before the rank is checked, so
                // an invalid rank raises no error in that case.
                if (list.Count == 0) return FunctionHelper.EmptyValue();
                list.Sort();
                var num = numFunc(context).Number;
                // Convert the 1-based rank to an index: for sorted [2, 5, 7, 9], Small with rank 1
                // gives n = 0 (value 2), Large with rank 1 gives n = 4 - 1 = 3 (value 9), and
                // Large with rank 2 gives 7. The int cast truncates, so a rank of 2.9 acts as 2.
                int n = isSmall ? (int)num - 1 : list.Count - (int)num;
                // A rank of 0, a negative rank, or a rank above the element count gives an index
                // outside the list, and the error names the function and the rank.
                if (n < 0 || n >= list.Count) throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} の順位(={num})が配列の要素数の範囲外です。");
                return FunctionHelper.Value(list[n]);
            }, cellInfo, 0, args);
        }

        /// <summary>
        /// [標準偏差の推定値] 標準偏差の推定値。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("標準偏差の推定値", "値1*, [値2*], ...", "数値", "空白は無視し、引数リストから標準偏差の推定値を計算します。", true)]
        public static ParseResult StDev(FunctionArgs args)
        {
            // The arguments are allowEmpty, the divisor offset (1 divides by n - 1 for the sample
            // estimate, 0 divides by n for the population), and whether to take the square root;
            // the seven wrappers below differ only in these three values.
            return VarOrStDevInternal(args, false, 1, true);
        }

        /// <summary>
        /// [標準偏差の推定値(空白含む)] 標準偏差の推定値。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("標準偏差の推定値(空白含む)", "値1*, [値2*], ...", "数値", "空白は 0 と見なし、引数リストから標準偏差の推定値を計算します。", true)]
        public static ParseResult StDevB(FunctionArgs args)
        {
            return VarOrStDevInternal(args, true, 1, true);
        }

        /// <summary>
        /// [標準偏差] 配列や引数リストから標準偏差。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("標準偏差", "値1*, [値2*], ...", "数値", "空白は無視し、引数リストから標準偏差を計算します。", true)]
        public static ParseResult StDevP(FunctionArgs args)
        {
            return VarOrStDevInternal(args, false, 0, true);
        }
        
        /// <summary>
        /// [標準偏差(空白含む)] 配列や引数リストから標準偏差。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("標準偏差(空白含む)", "値1*, [値2*], ...", "数値", "空白は 0 と見なし、引数リストから標準偏差を計算します。", true)]
        public static ParseResult StDevPB(FunctionArgs args)
        {
            return VarOrStDevInternal(args, true, 0, true);
        }

        /// <summary>
        /// [分散の推定値] 配列や引数リストから分散の推定値。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("分散の推定値", "値1*, [値2*], ...", "数値", "空白は無視し、引数リストから分散の推定値 (不偏分散) を計算します。", true)]
        public static ParseResult Var(FunctionArgs args)
        {
            return VarOrStDevInternal(args, false, 1, false);
        }

        /// <summary>
        /// [分散の推定値(空白含む)] 配列や引数リストから分散の推定値。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("分散の推定値(空白含む)", "値1*, [値2*], ...", "数値", "空白は 0 と見なし、引数リストから分散の推定値 (不偏分散) を計算します。", true)]
        public static ParseResult VarB(FunctionArgs args)
        {
            return VarOrStDevInternal(args, true, 1, false);
        }

        /// <summary>
        /// [分散] 配列や引数リストから分散。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("分散", "値1*, [値2*], ...", "数値", "空白は無視し、引数リストから分散 (標本分散) を計算します。", true)]
        public static ParseResult VarP(FunctionArgs args)
        {
            return VarOrStDevInternal(args, false, 0, false);
        }

        /// <summary>
        /// [分散(空白含む)] 配列や引数リストから分散。空白は 0。
        /// </summary>
        [Function(ParamMin = 1)]
        [FunctionUsage("分散(空白含む)", "値1*, [値2*], ...", "数値", "空白は 0 と見なし、引数リストから分散 (標本分散) を計算します。", true)]
        public static ParseResult VarPB(FunctionArgs args)
        {
            return VarOrStDevInternal(args, true, 0, false);
        }

        /// <summary>
        /// 分散・標準偏差。
        /// </summary>
        private static ParseResult VarOrStDevInternal(FunctionArgs args, bool allowEmpty, int sub, bool isStDev)
        {
            // Unlike the average, max and min functions, there is no VerifyNumberType call here,
            // and the result type is always fixed to Number.
            FunctionArgValues values = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var list = new List<double>();
                Action<ICalculationValue> func = value =>
                {
                    if (!allowEmpty && value.IsEmpty) return;
                    list.Add(value.Number);
                };
                FunctionHelper.ArrayTraverse(context, values, func);
                int n = list.Count;
                // The divisor n - sub must be positive: the population forms need at least one
                // value and the sample estimates need at least two, otherwise the result is empty.
                if (n <= sub) return FunctionHelper.EmptyValue();
                double avg = list.Average();
                // This uses two passes, first the mean and then the squared deviations; for 2, 4,
                // 6 the mean is 4 and the deviations sum to 8, so Var gives 8 / 2 = 4 and VarP
                // gives 8 / 3 ≈ 2.667.
                double var = list.Sum(d => { double x = d - avg; return x * x; }) / (n - sub);
                // The standard deviation is the square root of that variance, so StDev on 2, 4, 6
                // gives 2.
                return isStDev ? FunctionHelper.Value(Math.Sqrt(var)) : FunctionHelper.Value(var);
            }, FunctionHelper.CellInfo(DataType.Number), 0, args);
        }

        #endregion
    }
}
