
/*
 * Info-category formula functions: a blank test, an error test, number conversion and a
 * user-raised error. Each method turns its FunctionArgs into a calculation delegate and passes it
 * to GetParseResultForFunction, so constant arguments are evaluated once at parse time. Error is
 * the exception: it forces evaluation at calculation time.
 */
namespace DataStructure.Calculation.Function
{
    /// <summary>
    /// ユーティリティ系の関数クラスです。
    /// </summary>
    [FunctionCategory(FunctionCategory.Info)]
    class InfoFunctions
    {

        #region 数値・文字列演算

        [Function(ParamMin = 1)]
        [FunctionUsage("空白調査", "値*", "論理値(BOOL)*", "値が空白かどうかを返します。")]
        public static ParseResult IsBlank(FunctionArgs args)
        {
            // There is no empty check here, so an empty element reaches the delegate and yields
            // true.
            var argValues = args.GetArgValues(true);
            return FunctionHelper.GetParseResultForFunction(calcContext =>
            {
                return FunctionHelper.ArrayConvert(calcContext, argValues, array =>
                {
                    return FunctionHelper.Value(array[0].IsEmpty);
                });
            }, FunctionHelper.CellInfo(DataType.Bool), argValues.MaxLayer, args);
        }

        [Function(ParamMin = 1)]
        [FunctionUsage("エラー調査", "値", "論理値(BOOL)", "値がエラーかどうかを返します。")]
        public static ParseResult IsError(FunctionArgs args)
        {
            // The argument is evaluated and its value discarded. Only a
            // CalculationRuntimeException turns into true; any other exception propagates. The
            // result is a single scalar at layer 0, whatever the argument's depth.
            var calcFunc = args.GetParamCalcFunc(0, true);
            return FunctionHelper.GetParseResultForFunction(calcContext =>
            {
                try
                {
                    calcFunc(calcContext);
                }
                catch (CalculationRuntimeException)
                {
                    return FunctionHelper.Value(true);
                }

                return FunctionHelper.Value(false);
            }, FunctionHelper.CellInfo(DataType.Bool), 0, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("数値変換", "値*", "数値*", "値を数値に変換します。日時データの場合はシリアル値、文字列は 0、TRUE は 1、FALSE は 0、空白は 0 になります。")]
        public static ParseResult N(FunctionArgs args)
        {
            var argValues = args.GetArgValues(true);
            // The choice uses the argument's parse-time type: a Text or Record argument gives 0
            // without being evaluated, while other types convert each element through Number.
            var argType = args.ParamResults[0].CalcType;
            bool canConvert = !(argType == CalcValueType.Text || argType == CalcValueType.Record);

            return FunctionHelper.GetParseResultForFunction(calcContext =>
            {
                if (!canConvert)
                {
                    return FunctionHelper.Value(0);
                }

                return FunctionHelper.ArrayConvert(calcContext, argValues, array =>
                {
                    return FunctionHelper.Value(array[0].Number);
                });
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamMin = 0, ParamMax = 1)]
        [FunctionUsage("エラー発生", "[エラーメッセージ]", "", "計算エラーを発生させます。エラーが発生したセルを参照した計算式もエラーとなります。")]
        public static ParseResult Error(FunctionArgs args)
        {
            // With no argument, the thrown message is the fixed text ERROR.
            var calcFunc = (args.ParamCount > 0) ? args.GetParamCalcFunc(0, false, CalcValueType.Text) : null;
            // forcedCalculation true keeps this throwing delegate from running during parsing,
            // even when the message is a constant.
            return FunctionHelper.GetParseResultForFunction(calcContext =>
            {
                if (calcFunc == null)
                {
                    throw CalculationHelper.RuntimeError(CalculationException.ErrorType.User, "ERROR");
                }

                var message = calcFunc(calcContext);
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.User, message.Text);
            }, CellDataInfo.GetEmpty(), 0, args, true);
        }

        #endregion
    }
}
