/*
 * Implements the spreadsheet search and array functions CHOOSE, INDEX, LOOKUP, MATCH, FILTER,
 * SORT, SORTBY and UNIQUE, plus VLOOKUP and XLOOKUP, which only raise a parse error. Each public
 * method works in two stages. At parse time it reads the argument ParseResults to fix the result's
 * cell info and array layer, and obtains one evaluation delegate per argument from FunctionArgs.
 * It then returns a ParseResult wrapping a closure that runs those delegates against a
 * CalculationContext on each evaluation. LOOKUP and MATCH share GetMatchFunc, which chooses one of
 * five matchers that return a 0-based top-level position, or -1 when nothing matches.
 */
using System;
using System.Linq;

namespace DataStructure.Calculation.Function
{
    using UtilitiesLib.Basic;

    [FunctionCategory(FunctionCategory.Search)]
    class SearchFunctions
    {
        /// <summary>
        /// These help texts serve both as the usage description and as the message of the parse
        /// error that VLookup and XLookup throw.
        /// </summary>
        private const string VLookupHelp = "VLOOKUP 関数はありません。リンクと計算式の組み合わせで実現します。";
        private const string XLookupHelp = "XLOOKUP 関数はありません。リンクと計算式の組み合わせで実現します。";

        /// <summary> インデックスに指定した値を返す </summary>
        [Function(ParamMin = 2)]
        [FunctionUsage("引数の値選択", "インデックス, 値1*, [値2*], ...", "値の型*",
@"インデックス(1～)で指定した位置にある値を返します。どれかの値に配列を指定した場合は、別の単一値が選択された場合でも値は配列に変換されて返ります。", true)]
        public static ParseResult Choose(FunctionArgs args)
        {
            // Skip(1) drops the index argument, so only the selectable values decide the common
            // result type.
            var valueResults = args.ParamResults.Skip(1).ToArray();
            var retCellInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "値", valueResults);

            var indexFunc = args.GetParamCalcFunc(0, false, CalcValueType.Number);
            // Number of selectable values, for example 3 for CHOOSE(2, a, b, c).
            var constCount = args.ParamCount - 1;
            // The result layer is the deepest layer among the values (MaxLayer), so a single value
            // that is chosen is still typed as an array when any other value is an array.
            var argValues = args.GetArgValues(1, constCount, true);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var indexValue = indexFunc(context);
                // An empty index gives an empty result instead of an error.
                if (indexValue.IsEmpty) return FunctionHelper.EmptyValue();

                // The cast truncates toward zero, so 2.9 selects the second value and 0.5 becomes
                // 0, which fails the check below.
                var indexNo = (int)indexValue.Number;
                if (indexNo < 1) throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} のインデックス(={indexNo})が1未満です。");
                if (indexNo > constCount) throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} のインデックス(={indexNo})が引数で指定した値の個数(={constCount})を超えています。");
                // Converts the 1-based index to 0-based. Only the chosen value's delegate is
                // evaluated, so the other values are never computed.
                var selectFunc = argValues.ArgValues[indexNo - 1].Func;
                return selectFunc(context);
            },
            retCellInfo, argValues.MaxLayer, args);
        }

        /// <summary> インデックスに指定した配列要素を返す </summary>
        [Function(ParamCount = 2)]
        [FunctionUsage("配列の要素取得", "配列*, インデックス", "配列の要素*",
@"インデックス(1～)で指定した位置にある配列の要素を返します。配列が2階層以上の場合、戻り値は階層数が1少ない配列になります。INDEX を多重に呼び出すことで単一値にまで絞り込むことが出来ます。", true)]
        public static ParseResult Index(FunctionArgs args)
        {
            var arrResult = args.ParamResults[0];
            var retCellInfo = arrResult.CellInfo;
            // The element of an array is one layer shallower, for example layer 2 gives layer 1.
            // The result is clamped at 0 so that a single value stays layer 0.
            var retLayer = Math.Max(arrResult.Layer - 1, 0);

            var arrFunc = args.GetParamCalcFunc(0, true);
            var indexFunc = args.GetParamCalcFunc(1, false, CalcValueType.Number);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The index is evaluated before the array. An empty index or an empty array
                // returns empty before the range checks run, so an out-of-range index raises no
                // error in that case.
                var indexValue = indexFunc(context);
                if (indexValue.IsEmpty) return FunctionHelper.EmptyValue();
                var indexNo = (int)indexValue.Number;

                var srcValue = arrFunc(context);
                if (srcValue.IsEmpty) return FunctionHelper.EmptyValue();

                if (indexNo < 1) throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} のインデックス(={indexNo})が1未満です。");
                if (indexNo > srcValue.Count) throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} のインデックス(={indexNo})が配列の要素数(={srcValue.Count})を超えています。");

                // For a nested array this returns the whole sub-array at that position, which a
                // further INDEX call can narrow down.
                return srcValue.GetValue(indexNo - 1);
            },
            retCellInfo, retLayer, args);
        }

        /// <summary> 値が見つかる位置を検査し対応する値を返す </summary>
        [Function(ParamMin = 2, ParamMax = 4)]
        [FunctionUsage("配列の要素検索", "検査値, 検査対象配列*, [対応配列*], [照合の種類]", "対応配列の要素*",
@"検査値が検査対象配列で見つかった位置に相当する対応配列の要素を返します。対応配列が2階層以上の場合、戻り値は階層数が1少ない配列になります。検査対象配列が数値か日時型の場合、検査方法を照合の種類で指定出来ます。Excelの動作は 1 です。省略時は 0 と見なします。
1 → 検査値以下の最大の値を検索
0 → 検査値と等しい最初の値を検索
-1 → 検査値以上の最小の値を検索
尚、検査対象配列は昇順や降順に並んでいる必要はありません。", true)]
        public static ParseResult Lookup(FunctionArgs args)
        {
            var valueResults = args.ParamResults.Take(2).ToArray();
            // The search value and the searched array are passed together so that their data types
            // are resolved as a pair under one label.
            var calcType = FunctionHelper.GetResultCellDataInfo(args.Identifier, "検査値・対象配列", valueResults);
            var searchFunc = args.GetParamCalcFunc(0, false);
            var arrFunc = args.GetParamCalcFunc(1, true);
            // The layer of the searched array is passed to the matchers, which flatten each
            // top-level element to that depth.
            var arrLayer = args.ParamResults[1].Layer;

            // Without a third argument, the searched array doubles as the result array. For
            // example, LOOKUP(x, arr) returns the matched element of arr.
            var retFunc = (args.ParamCount > 2) ? args.GetParamCalcFunc(2, true) : arrFunc;
            var retResult = args.ParamResults[(args.ParamCount > 2) ? 2 : 1];
            var retCellInfo = retResult.CellInfo;
            var retLayer = Math.Max(retResult.Layer - 1, 0);

            // The match mode is the fourth argument here. With fewer arguments it defaults to 0
            // (exact match).
            var specifiedMode = (args.ParamCount > 3);
            var modeFunc = specifiedMode ? args.GetParamCalcFunc(3, false, CalcValueType.Number) : null;

            var valueType = args.ParamResults[0].CalcType;
            // When the mode is omitted or constant, the matcher is resolved once with a null
            // context. Invalid modes, or mode ±1 on non-numbers, then fail at parse time rather
            // than on evaluation.
            var fixMatchFunc = (!specifiedMode || args.ParamResults[3].IsConst) ? GetMatchFunc(null, modeFunc, valueType, args.Identifier) : null;

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var searchValue = searchFunc(context);
                var arrValue = arrFunc(context);
                if (searchValue.IsEmpty || arrValue.IsEmpty) return FunctionHelper.EmptyValue();
                // A computed mode is re-read on every evaluation, so the matcher can differ from
                // one evaluation to the next.
                var matchFunc = fixMatchFunc ?? GetMatchFunc(context, modeFunc, valueType, args.Identifier);
                var matchNo = matchFunc(searchValue, arrValue, arrLayer);
                // No match is reported as an N/A runtime error, not as an empty value.
                if (matchNo < 0) throw CalculationHelper.NARuntimeError(args);
                // The result array is evaluated only after a position has been found.
                var retValue = retFunc(context);
                if (retValue.IsEmpty) return FunctionHelper.EmptyValue();
                // matchNo is 0-based, so the message shows matchNo + 1 to match the 1-based
                // wording used for users.
                if (matchNo >= retValue.Count) throw CalculationHelper.ArgumentRuntimeError(
                    $"関数 {args.Identifier} で位置(={matchNo + 1})は見つかりましたが、対応配列の要素数(={retValue.Count})が少な過ぎます。");
                return retValue.GetValue(matchNo);
            },
            retCellInfo, retLayer, args);
        }

        [Function(ParamMin = 2, ParamMax = 3)]
        [FunctionUsage("配列の要素位置", "検査値, 検査対象配列*, [照合の種類]", "数値",
@"検査値が検査対象配列の中の何番目(1～)の要素かを返します。検査対象配列が数値か日時型の場合、検査方法を照合の種類で指定出来ます。省略時は 0 と見なします。(注：Excelでは 1)
1 → 検査値以下の最大の値を検索
0 → 検査値と等しい最初の値を検索
-1 → 検査値以上の最小の値を検索
検査対象配列が2階層以上の場合でも、常に1階層目での位置を返します。尚、検査対象配列は昇順や降順に並んでいる必要はありません。", true)]
        public static ParseResult Match(FunctionArgs args)
        {
            var valueResults = args.ParamResults.Take(2).ToArray();
            var calcType = FunctionHelper.GetResultCellDataInfo(args.Identifier, "検査値・対象配列", valueResults);
            var searchFunc = args.GetParamCalcFunc(0, false);
            var arrFunc = args.GetParamCalcFunc(1, true);
            var arrLayer = args.ParamResults[1].Layer;

            var retCellInfo = FunctionHelper.CellInfo(DataType.Number);

            // With ParamMax = 3, this is true only when the optional third argument, the match
            // mode, is present.
            var specifiedMode = (args.ParamCount >= 3);
            var modeFunc = specifiedMode ? args.GetParamCalcFunc(2, false, CalcValueType.Number) : null;

            var valueType = args.ParamResults[0].CalcType;
            // Same parse-time resolution of the matcher as in Lookup, except the mode is the third
            // argument here.
            var fixMatchFunc = (!specifiedMode || args.ParamResults[2].IsConst) ? GetMatchFunc(null, modeFunc, valueType, args.Identifier) : null;

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var searchValue = searchFunc(context);
                var arrValue = arrFunc(context);
                if (searchValue.IsEmpty || arrValue.IsEmpty) return FunctionHelper.EmptyValue();
                var matchFunc = fixMatchFunc ?? GetMatchFunc(context, modeFunc, valueType, args.Identifier);
                var matchNo = matchFunc(searchValue, arrValue, arrLayer);
                if (matchNo < 0) throw CalculationHelper.NARuntimeError(args);
                // Converts the 0-based position to the 1-based number that MATCH returns. A match
                // in the second top-level element gives 2.
                return FunctionHelper.Value(matchNo + 1);
            },
            retCellInfo, 0, args);
        }

        /// <summary> 照合の種類から指定された装置を生成する </summary>
        /// <param name="modeFunc"> 照合の種類 (1/0/-1) を返す関数 </param>
        /// <param name="calcType"> 検査値・対象配列の型 </param>
        /// <param name="identifier"> 識別子(関数名) </param>
        /// <returns> 検査値・対象配列と対象配列を比較し、対象配列の位置を返す関数 </returns>
        static Func<ICalculationValue, ICalculationValue, int, int> GetMatchFunc(CalculationContext context, CalculationHelper.CalculationFunc modeFunc, CalcValueType calcType, string identifier)
        {
            // A null modeFunc means mode 0. Otherwise the number is truncated, so 1.7 becomes mode
            // 1. Mode 0 dispatches on the value type, and any calcType other than Number, Text,
            // Bool or Record throws ArgumentOutOfRangeException instead of a calculation error.
            // Modes 1 and -1 are accepted only for Number, and every other mode is rejected.
            var mode = (int)((modeFunc is null) ? 0 : modeFunc(context).Number);
            switch (mode)
            {
                case 0:
                    switch (calcType)
                    {
                        case CalcValueType.Number: return EqualMatchDouble;
                        case CalcValueType.Text: return EqualMatchString;
                        case CalcValueType.Bool: return EqualMatchObject;
                        case CalcValueType.Record: return EqualMatchObject;
                        default: throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null);
                    }
                case -1:
                case 1:
                    if (calcType != CalcValueType.Number)
                        throw CalculationHelper.ArgumentRuntimeError($"関数 {identifier} は、検査値が数値か日時型でないと照合の種類に {mode} は指定出来ません。");
                    // One branch is wrapped in an explicit delegate so that the conditional
                    // expression has a delegate type for both method groups.
                    return (mode == 1) ? new Func<ICalculationValue, ICalculationValue, int, int>(SmallMatch) : LargeMatch;
                default:
                    throw CalculationHelper.ArgumentRuntimeError($"関数 {identifier} の照合の種類(={mode})が不正です。");
            }
        }

        /// <summary>
        /// Scans the top-level elements in order and flattens each to arrLayer. It returns the
        /// index of the first top-level element containing a leaf whose Value equals the search
        /// value under object.Equals.
        /// </summary>
        static int EqualMatchObject(ICalculationValue searchValue, ICalculationValue arrValue, int arrLayer)
        {
            var value = searchValue.Value;
            for (int index = 0, count = arrValue.Count; index < count; index++)
            {
                var arrElement = arrValue.GetValue(index);
                foreach (var value2 in arrElement.AllElements(arrLayer))
                {
                    if (object.Equals(value2.Value, value)) return index;
                }
            }
            return -1;
        }

        static int EqualMatchString(ICalculationValue searchValue, ICalculationValue arrValue, int arrLayer)
        {
            // Both sides are upper-cased before comparison, so the match ignores case: "abc"
            // matches "ABC".
            var text = searchValue.Text.ToUpper();
            for (int index = 0, count = arrValue.Count; index < count; index++)
            {
                var arrElement = arrValue.GetValue(index);
                foreach (var value2 in arrElement.AllElements(arrLayer))
                {
                    if (value2.Text.ToUpper() == text) return index;
                }
            }
            return -1;
        }

        static int EqualMatchDouble(ICalculationValue searchValue, ICalculationValue arrValue, int arrLayer)
        {
            // Both sides go through RoundToCompare before ==, so equality is judged on the rounded
            // values, not the raw doubles.
            var searchNum = searchValue.Number.RoundToCompare();
            for (int index = 0, count = arrValue.Count; index < count; index++)
            {
                var arrElement = arrValue.GetValue(index);
                foreach (var value2 in arrElement.AllElements(arrLayer))
                {
                    if (value2.Number.RoundToCompare() == searchNum) return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the largest value not above the search value, and an exact match returns at once.
        /// The strict bestNum &lt; num keeps the earliest index on ties. For example, search 5 in
        /// [3, 7, 4]: 3 becomes best at index 0, 7 is too large, and 4 beats 3, so the result is 2
        /// (MATCH shows 3). If every value is larger, the result is -1. The input does not need to
        /// be sorted.
        /// </summary>
        static int SmallMatch(ICalculationValue searchValue, ICalculationValue arrValue, int arrLayer)
        {
            var searchNum = searchValue.Number.RoundToCompare();
            int bestIndex = -1;
            double bestNum = double.NegativeInfinity;
            for (int index = 0, count = arrValue.Count; index < count; index++)
            {
                var arrElement = arrValue.GetValue(index);
                foreach (var value2 in arrElement.AllElements(arrLayer))
                {
                    var num = value2.Number.RoundToCompare();
                    if (num == searchNum) return index;
                    if (bestNum < num && num <= searchNum)
                    {
                        bestIndex = index;
                        bestNum = num;
                    }
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Mirror of SmallMatch: finds the smallest value not below the search value. For example,
        /// search 5 in [8, 6, 2]: 8 is best at index 0, 6 is smaller and becomes best at index 1,
        /// and 2 is too small, so the result is 1.
        /// </summary>
        static int LargeMatch(ICalculationValue searchValue, ICalculationValue arrValue, int arrLayer)
        {
            var searchNum = searchValue.Number.RoundToCompare();
            int bestIndex = -1;
            double bestNum = double.PositiveInfinity;
            for (int index = 0, count = arrValue.Count; index < count; index++)
            {
                var arrElement = arrValue.GetValue(index);
                foreach (var value2 in arrElement.AllElements(arrLayer))
                {
                    var num = value2.Number.RoundToCompare();
                    if (num == searchNum) return index;
                    if (searchNum <= num && num < bestNum)
                    {
                        bestIndex = index;
                        bestNum = num;
                    }
                }
            }
            return bestIndex;
        }

        /// <summary> 配列の値を TRUE/FALSE で指定した配列の値に従いフィルタ抽出する </summary>
        /// <remarks> 注意：フィルタの結果、全ての要素が FALSE になった場合、フィルタの結果は空配列ではなく第3引数、無ければ空白 </remarks>
        [Function(ParamMin = 2, ParamMax = 3)]
        [FunctionUsage("フィルター処理", "配列, 条件の配列, [空の場合の値]", "配列",
@"配列の要素を条件が真(TRUE)になるもののみにして返します。条件を満たす要素が一つもない場合は「空の場合の値」(省略時は空白)を返します。", true)]
        public static ParseResult Filter(FunctionArgs args)
        {
            // The condition array may have at most one layer, so each condition lines up with one
            // top-level element of the array.
            var condLayer = args.ParamResults[1].Layer;
            if (condLayer > 1)
                throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} の第 2 引数が {condLayer} 階層の配列になっています。" + "1階層の配列を指定して下さい。");

            var arrFunc = args.GetParamCalcFunc(0, true);
            var condFunc = args.GetParamCalcFunc(1, true, CalcValueType.Bool);
            CalculationHelper.CalculationFunc emptyFunc = null;
            // The fallback value is typed as the first argument's type so that it fits the
            // declared result cell info.
            if (args.ParamCount >= 3) emptyFunc = args.GetParamCalcFunc(2, false, args.ParamResults[0].CalcType);
            var retCellInfo = args.ParamResults[0].CellInfo;
            var arrLayer = args.ParamResults[0].Layer;

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var arr = arrFunc(context);
                var cond = condFunc(context);
                var dest = new System.Collections.Generic.List<ICalculationValue>();
                // Conditions are paired with array elements by position, and the loop runs over
                // the length of the array, not of the condition.
                for (int index = 0, count = arr.Count; index < count; index++)
                {
                    var flag = cond.GetValue(index).Bool;
                    if (flag) dest.Add(arr.GetValue(index));
                }
                if (dest.Count > 0)
                {
                    // An array input returns the kept elements as a new array. A non-array input
                    // returns the kept value itself, not a one-element array.
                    if (arrLayer > 0) return FunctionHelper.Value(dest.ToArray());
                    return dest.First();
                }
                // No element passed, so the result is the fallback or a blank, never an empty
                // array.
                if (emptyFunc != null) return emptyFunc(context);
                return CalculationValue.GetEmpty();
            },
            retCellInfo, arrLayer, args);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("並べ替え", "配列, [並べ替え順序]", "配列",
@"配列を並べ替え順序に従い並び替えます。並べ替え順序は 1(昇順)、-1(降順) が指定出来ます。省略時は昇順です。", true)]
        public static ParseResult Sort(FunctionArgs args)
        {
            var keyType = args.ParamResults[0].CalcType;
            // The comparer is created once at parse time and shared by every evaluation.
            // SetSortOrder changes its state, so the order must be set before each Array.Sort
            // call.
            var comp = new CalculationValueComparer(keyType, args.Identifier);
            var arrLayer = args.ParamResults[0].Layer;
            // Only one layer is accepted, so each top-level element is one sort key.
            if (arrLayer > 1)
                throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} の第 1 引数が {arrLayer} 階層の配列になっています。" + "1階層の配列を指定して下さい。");

            CalculationHelper.CalculationFunc sortOrderFunc = null;
            if (args.ParamResults.Length >= 2)
            {
                // A constant order is applied to the comparer once. A computed order is kept as a
                // delegate and evaluated for each sort.
                var orderValue = args.GetConstSingleValue(1, CalcValueType.Number);
                if (orderValue != null)
                    comp.SetSortOrder(orderValue.Number);
                else
                    sortOrderFunc = args.GetParamCalcFunc(1, false, CalcValueType.Number);
            }

            var retCellInfo = args.ParamResults[0].CellInfo;
            var arrFunc = args.GetParamCalcFunc(0, true);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var arrValue = arrFunc(context);
                // A non-array value is returned unchanged, and the order argument is then not
                // evaluated.
                if (arrLayer > 0)
                {
                    if (sortOrderFunc != null)
                    {
                        var sortOrder = sortOrderFunc(context);
                        comp.SetSortOrder(sortOrder.Number);
                    }
                    var values = arrValue.GetValues().ToArray();
                    // Array.Sort is not stable, so elements that compare as equal may change their
                    // relative order.
                    Array.Sort(values, comp);
                    return FunctionHelper.Value(values);
                }
                else return arrValue;
            },
            retCellInfo, arrLayer, args);
        }

        [Function(ParamMin = 2)]
        [FunctionUsage("並べ替え(キー配列参照)", "配列, キー配列1, [並べ替え順序1], [キー配列2], [並べ替え順序2], ...", "配列",
@"配列をキー配列の値と並べ替え順序を参照して並び替えます。並べ替え順序は 1(昇順)、-1(降順) が指定出来ます。省略時は昇順です。「キー配列1」で値が同じ場合は「キー配列2」の値が参照されます。", true)]
        public static ParseResult SortBy(FunctionArgs args)
        {
            // Arguments are laid out as array, key1, order1, key2, order2, and so on. Halving the
            // count gives the number of keys: 5 arguments give 2 keys, and 4 arguments also give 2
            // keys, the second of which has no order.
            var sortKeyCount = args.ParamCount / 2;
            var sorter = new CalculationValueSorter(sortKeyCount, args.Identifier);

            for (int keyIndex = 0; keyIndex < sortKeyCount; keyIndex++)
            {
                // The order for key k sits at argument k*2 + 2, so key 0 uses argument 2 and key 1
                // uses argument 4.
                var order = keyIndex * 2 + 2;
                var orderValue = args.GetConstSingleValue(order, CalcValueType.Number);
                if (orderValue != null) sorter.SetSortOrder(keyIndex, orderValue.Number);
            }

            // Odd positions are key arrays and even positions are orders. (index - 1) / 2 maps
            // positions 1 and 2 to key 0, and positions 3 and 4 to key 1.
            for (int index = 1; index < args.ParamCount; index++)
            {
                var keyIndex = (index - 1) / 2;
                if ((index % 2) != 0)
                {
                    var keyLayer = args.ParamResults[index].Layer;
                    // The same single-layer restriction as in Sort applies to each key array. The
                    // message counts arguments from 1.
                    if (keyLayer > 1)
                        throw CalculationHelper.ArgumentRuntimeError($"関数 {args.Identifier} の第 {index + 1} 引数が {keyLayer} 階層の配列になっています。" + "1階層の配列を指定して下さい。");
                    var keyFunc = args.GetParamCalcFunc(index, true);
                    var calcType = args.ParamResults[index].CalcType;
                    sorter.SetByArrayFunc(keyIndex, keyFunc, calcType);
                }
                else if (!sorter.IsSetSortOrder(keyIndex))
                {
                    var orderFunc = args.GetParamCalcFunc(index, false, CalcValueType.Number);
                    sorter.SetSortOrderFunc(keyIndex, orderFunc);
                }
            }

            var retCellInfo = args.ParamResults[0].CellInfo;
            var retLayer = args.ParamResults[0].Layer;
            var arrFunc = args.GetParamCalcFunc(0, true);

            return FunctionHelper.GetParseResultForFunction(context =>
            {
                if (retLayer > 0)
                {
                    // A fresh parameter object is filled from the context on each evaluation,
                    // following the same odd/even layout as at parse time, while the sorter itself
                    // is shared.
                    var param = sorter.CreateParam();
                    for (int index = 1; index < args.ParamCount; index++)
                    {
                        var keyIndex = (index - 1) / 2;
                        if ((index % 2) != 0)
                            param.SetByArray(keyIndex, context);
                        else
                            param.SetSortOrder(keyIndex, context);
                    }
                    // Only the top-level elements of the target array are sorted, reordered by the
                    // key values gathered in param.
                    var targetArray = arrFunc(context).GetValues().ToArray();
                    return FunctionHelper.Value(sorter.Sort(targetArray, param));
                }
                else return arrFunc(context);
            },
            retCellInfo, retLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("一意の値の配列", "配列*", "配列", @"重複する値を除外して一意の値の配列を返します。", true)]
        public static ParseResult Unique(FunctionArgs args)
        {
            var retCellInfo = args.ParamResults[0].CellInfo;
            // Every argument is taken in array form, so a single value is also traversed as an
            // array.
            var argValues = args.GetArgValues(true);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var list = new System.Collections.Generic.List<ICalculationValue>();
                // Duplicates are detected on the underlying Value with default equality, and the
                // first occurrence is kept in traversal order. Strings compare case-sensitively
                // here, so "a" and "A" both remain, unlike the string matcher used by MATCH.
                var valueSet = new System.Collections.Generic.HashSet<object>();
                Action<ICalculationValue> arrChecker = (value => 
                {
                    if (valueSet.Add(value.Value)) list.Add(value);
                });
                // ArrayTraverse feeds each element to arrChecker, and the result is always
                // declared as a one-layer array.
                FunctionHelper.ArrayTraverse(context, argValues, arrChecker);
                return CalculationValue.Get(list.ToArray());
            },
            retCellInfo, 1, args);
        }

        /// <summary> エラー抑止 </summary>
        [Function]
        [FunctionUsage("縦方向の表検索", "", "", VLookupHelp, false)]
        public static ParseResult VLookup(FunctionArgs args)
        {
            // The name is registered so that it parses as a function, but any use throws a syntax
            // parse error carrying the help text.
            throw ParserHelper.SyntaxParseError(VLookupHelp);
        }

        /// <summary> エラー抑止 </summary>
        [Function]
        [FunctionUsage("表や範囲の検索", "", "", XLookupHelp, false)]
        public static ParseResult XLookup(FunctionArgs args)
        {
            // Same as VLookup: any use fails at parse time with the XLOOKUP help text.
            throw ParserHelper.SyntaxParseError(XLookupHelp);
        }
    }
}
