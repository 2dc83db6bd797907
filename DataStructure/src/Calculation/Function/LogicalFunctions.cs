/*
 * Implements the conditional and Boolean functions of the calculation engine, each a static method
 * marked with attributes that give its category, argument count and usage text. Each method takes
 * the parsed arguments, works out the result's cell info, gets one compiled function per argument
 * from GetArgValues, and returns a ParseResult wrapping a closure that runs later against an
 * evaluation context. When an argument's MaxLayer is zero the closure works on single values
 * directly. Otherwise the evaluated values go to FunctionHelper.ArrayConvert with a per-element
 * lambda. ALL and ANY instead visit every value through ArrayTraverse and declare layer zero, so
 * they always yield one value.
 */
using System;

namespace DataStructure.Calculation.Function
{
    [FunctionCategory(FunctionCategory.Logical)]
    class LogicalFunctions
    {
        [Function(ParamCount = 3)]
        [FunctionUsage("条件分け", "論理式*, 真の結果*, 偽の結果*", "結果の型*",
            "論理式(TRUE/FALSEを返す式)に応じた結果を返します。", true)]
        public static ParseResult If(FunctionArgs args)
        {
            // The result info is built from the true and false branch parse results (parameters 1
            // and 2), not from the condition.
            var resultInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "結果", args.ParamResults[1], args.ParamResults[2]);
            
            // Only argument 0, the condition, is requested as Bool; the two result arguments keep
            // their own types.
            var argValues = args.GetArgValues(0, true, CalcValueType.Bool, null, null);
            CalculationHelper.CalculationFunc conditionFunc = argValues.ArgValues[0].Func;
            CalculationHelper.CalculationFunc trueFunc = argValues.ArgValues[1].Func;
            CalculationHelper.CalculationFunc falseFunc = argValues.ArgValues[2].Func;
            // In the single-value path only the chosen branch function is called, so the other
            // branch never runs and cannot raise an error.
            if (argValues.MaxLayer == 0)
            {
                return FunctionHelper.GetParseResultForFunction(context =>
                {
                    var condValue = conditionFunc(context);
                    return condValue.Bool ? trueFunc(context) : falseFunc(context);
                }, resultInfo, argValues.MaxLayer, args);
            }
            else
            {
                return FunctionHelper.GetParseResultForFunction(context =>
                {
                    ICalculationValue conditionValue = conditionFunc(context);
                    // In the layered path all three functions run before selection, so an error in
                    // the branch that is not taken still surfaces.
                    ICalculationValue[] values = { conditionValue, trueFunc(context), falseFunc(context) };
                    Func<ICalculationValue[], ICalculationValue> func = array => {
                        return array[0].Bool ? array[1] : array[2];
                    };
                    return FunctionHelper.ArrayConvert(values, argValues.MaxLayer, func);
                }, resultInfo, argValues.MaxLayer, args);
            }
        }

        [Function(ParamMin = 2)]
        [FunctionUsage("条件分け(複数条件)", "論理式1*, 真の結果1*, [論理式2*, 真の結果2*], ...", "結果の型*",
            "最初に真(TRUE)になった論理式(TRUE/FALSEを返す式)に対応する結果を返します。", true)]
        public static ParseResult Ifs(FunctionArgs args)
        {
            // The arguments must come in condition/result pairs, so an odd count is rejected at
            // parse time; for example, five arguments give 5 % 2 = 1 and throw.
            if (args.ParamCount % 2 > 0)
            { // Not even
                throw ParserHelper.ArgumentParseError(string.Format("関数 {0} の引数の数が偶数ではありません。(現在 {1} 個)", args.Identifier, args.ParamCount));
            }
            // With four arguments, count is 2: conditions sit at indexes 0 and 2, and results at 1
            // and 3.
            int count = args.ParamCount / 2;
            var resultTypes = new ParseResult[count];
            for (int i = 0; i < count; i++)
            {
                // Only the result arguments at odd indexes decide the result type.
                resultTypes[i] = args.ParamResults[i*2+1];
            }
            var resultInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "結果", resultTypes);

            // Odd slots keep the default null, so only the condition slots are requested as Bool.
            var argTypes = new CalcValueType?[count * 2];
            for (int i = 0; i < count; i++)
            {
                argTypes[i * 2] = CalcValueType.Bool;
            }
            var argValues = args.GetArgValues(0, true, argTypes);
            if (argValues.MaxLayer == 0)
            {
                return FunctionHelper.GetParseResultForFunction(context =>
                {
                    // Pairs are tested in argument order and the first true condition wins; later
                    // conditions and all unmatched results are never evaluated.
                    for (int i = 0; i < count; i++)
                    {
                        int index = i * 2;
                        ICalculationValue condition = argValues.ArgValues[index].Func(context);
                        if (condition.Bool)
                        {
                            return argValues.ArgValues[index+1].Func(context);
                        }
                    }
                    // When no condition is true, the function raises an NA runtime error instead
                    // of returning a default.
                    throw CalculationHelper.NARuntimeError(args);
                }, resultInfo, argValues.MaxLayer, args);
            }
            else
            {
                return FunctionHelper.GetParseResultForFunction(context =>
                {
                    // Unlike the single-value path, every condition and every result is evaluated
                    // up front, in pair order, before the per-element selection.
                    var values = new ICalculationValue[count * 2];
                    for (int i = 0; i < count; i++)
                    {
                        int index = i * 2;
                        var condition = argValues.ArgValues[index].Func;
                        values[index] = condition(context);

                        int index2 = index + 1;
                        var value = argValues.ArgValues[index2].Func;
                        values[index2] = value(context);
                    }
                    Func<ICalculationValue[], ICalculationValue> func = array =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int index = i * 2;
                            if (array[index].Bool) return array[index+1];
                        }
                        // An element with no true condition raises the same NA error as the
                        // single-value path.
                        throw CalculationHelper.NARuntimeError(args);
                    };
                    return FunctionHelper.ArrayConvert(values, argValues.MaxLayer, func);
                }, resultInfo, argValues.MaxLayer, args);
            }
        }

        [Function(ParamCount = 2)]
        [FunctionUsage("エラー条件分け", "値, エラーの場合の値", "値の型",
            "値がエラーの場合はエラーの場合の値、そうでない場合は値をそのまま返します。", true)]
        public static ParseResult IfError(FunctionArgs args)
        {
            // The result info draws on both the normal value and the fallback, since either may be
            // returned.
            var resultInfo = FunctionHelper.GetResultCellDataInfo(args.Identifier, "値", args.ParamResults[0], args.ParamResults[1]);
            // Unlike the other functions here, this call passes false as its first flag and
            // requests no particular value type.
            var argValues = args.GetArgValues(false, (CalcValueType?)null);
            CalculationHelper.CalculationFunc conditionFunc = argValues.ArgValues[0].Func;
            CalculationHelper.CalculationFunc errorFunc = argValues.ArgValues[1].Func;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // Only CalculationRuntimeException triggers the fallback; any other exception type
                // passes through unchanged.
                try
                {
                    return conditionFunc(context);
                }
                catch (CalculationRuntimeException)
                {
                    // The fallback function is evaluated only when the first argument fails, so it
                    // costs nothing on success.
                    return errorFunc(context);
                }
            }, resultInfo, argValues.MaxLayer, args);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("論理積", "論理式1*, [論理式2*], ...", "論理値(BOOL)*",
            "論理式の結果がすべて真(TRUE)になった場合に真を返します。それ以外の場合は偽を返します。配列を渡すと結果も配列になります。Excel の AND に相当するのは ALL です。", true)]
        public static ParseResult And(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            // The loop bound is the parameter count, so both paths expect exactly one evaluated
            // value per parameter.
            int count = args.ParamCount;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // MaxLayer is read inside the closure but fixed at parse time, so each evaluation
                // always takes the same branch.
                if (argValues.MaxLayer == 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var value = argValues.ArgValues[i].Func(context);
                        // The first false value returns at once, and the remaining arguments are
                        // not evaluated.
                        if (!value.Bool) { return FunctionHelper.Value(false); }
                    }
                    return FunctionHelper.Value(true);
                }
                else
                {
                    Func<ICalculationValue[], ICalculationValue> func = array =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // In the layered path the lambda stops at the first false element of
                            // its array, but every argument has already been computed by then.
                            if (!array[i].Bool) { return FunctionHelper.Value(false); }
                        }
                        return FunctionHelper.Value(true);
                    };
                    return FunctionHelper.ArrayConvert(context, argValues, func);
                }
            }, FunctionHelper.CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("論理和", "論理式1*, [論理式2*], ...", "論理値(BOOL)*",
            "論理式の結果が一つでも真(TRUE)になったら真を返します。それ以外の場合は偽を返します。配列を渡すと結果も配列になります。Excel の OR に相当するのは ANY です。", true)]
        public static ParseResult Or(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            int count = args.ParamCount;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                if (argValues.MaxLayer == 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var value = argValues.ArgValues[i].Func(context);
                        // The first true value returns at once, mirroring AND's early exit on
                        // false.
                        if (value.Bool) { return FunctionHelper.Value(true); }
                    }
                    return FunctionHelper.Value(false);
                }
                else
                {
                    Func<ICalculationValue[], ICalculationValue> func = array =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // The first true element ends the lambda, and any element with no true
                            // entry yields false.
                            if (array[i].Bool) { return FunctionHelper.Value(true); }
                        }
                        return FunctionHelper.Value(false);
                    };
                    return FunctionHelper.ArrayConvert(context, argValues, func);
                }
            }, FunctionHelper.CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("排他的論理和", "論理式1*, [論理式2*], ...", "論理値(BOOL)*",
            "論理式の結果の排他的論理和(XOR)を返します。", true)]
        public static ParseResult Xor(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            int count = args.ParamCount;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                Func<ICalculationValue[], ICalculationValue> func = array =>
                {
                    // Every argument goes through ArrayConvert, even when none is layered, and the
                    // result is true when an odd number of values are true; for example, TRUE,
                    // TRUE, FALSE gives false^true = true, then ^true = false, then ^false =
                    // false.
                    bool result = false;
                    for (int i = 0; i < count; i++)
                    {
                        result ^= array[i].Bool;
                    }
                    return FunctionHelper.Value(result);
                };
                return FunctionHelper.ArrayConvert(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("否定", "論理式*", "論理値(BOOL)*",
            "論理式がTRUEの場合はFALSE、FALSEの場合はTRUEを返します。", true)]
        public static ParseResult Not(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                Func<ICalculationValue[], ICalculationValue> func = array =>
                {
                    // Only the first element is read, since the attribute fixes the parameter
                    // count at one.
                    return FunctionHelper.Value(!array[0].Bool);
                };
                return FunctionHelper.ArrayConvert(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }


        [Function(ParamMin = 1)]
        [FunctionUsage("すべて真チェック", "論理式1*, [論理式2*], ...", "論理値(BOOL)",
            "論理式の結果がすべて真(TRUE)の場合に真を返します。配列の要素が一つも無い場合は真を返します。それ以外の場合は偽を返します。戻り値は常に単一値です。Excel の AND に相当します。", true)]
        public static ParseResult All(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The captured flag starts true, so if the traversal visits no value at all the
                // result stays true.
                bool result = true;
                Action<ICalculationValue> func = value =>
                {
                    // The lambda only clears the flag and never sets it back, so one false value
                    // anywhere fixes the result, though traversal still visits every remaining
                    // value.
                    if (!value.Bool) { result = false; }
                };
                FunctionHelper.ArrayTraverse(context, argValues, func);
                return FunctionHelper.Value(result);
            }, FunctionHelper.CellInfo(DataType.Bool), 0, args);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("一つでも真チェック", "論理式1*, [論理式2*], ...", "論理値(BOOL)",
            "論理式の結果が一つでも真(TRUE)の場合に真を返します。配列の要素が一つも無い場合は偽を返します。それ以外の場合は偽を返します。戻り値は常に単一値です。Excel の OR に相当します。", true)]
        public static ParseResult Any(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true, CalcValueType.Bool);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The captured flag starts false, so when there are no values the result is false.
                bool result = false;
                Action<ICalculationValue> func = value =>
                {
                    // The lambda only ever sets the flag, so one true value anywhere makes the
                    // result true, with no early exit from the traversal.
                    if (value.Bool) { result = true; }
                };
                FunctionHelper.ArrayTraverse(context, argValues, func);
                // As with ALL, layer 0 below makes the result a single Boolean whatever the
                // argument shapes.
                return FunctionHelper.Value(result);
            }, FunctionHelper.CellInfo(DataType.Bool), 0, args);
        }
    }
}
