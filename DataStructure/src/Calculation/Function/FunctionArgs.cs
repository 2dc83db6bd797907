/*
 * Wraps a function call's parsed arguments and turns them into evaluators. FunctionArgs holds the
 * identifier, each parameter's ParseResult and the ExpressionInfo. Its GetArgValues overloads
 * build a FunctionArgValues that pairs each ParseResult with a calculation function from
 * GetParamCalcFunc, which checks array and record use before asking the ParseResult for its
 * evaluator. FunctionArgValues also keeps the largest argument Layer, which callers pass on as
 * MaxLayer.
 */
using System.Linq;
using System.Collections.Generic;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation.Function
{
    internal class FunctionArgs
    {
        public string Identifier { get; }
        public ParseResult[] ParamResults { get; }
        public ExpressionInfo ExpressionInfo { get; }

        public int ParamCount => ParamResults.Length;
        /// <summary>
        /// This is true for a call with no parameters, because All over an empty array returns
        /// true.
        /// </summary>
        public bool IsAllConstParam => ParamResults.All(r => r.IsConst);

        public FunctionArgs(string identifier, ParseResult[] paramResults, ExpressionInfo expressionInfo)
        {
            this.Identifier = identifier;
            this.ParamResults = paramResults;
            this.ExpressionInfo = expressionInfo;
        }

        public FunctionArgValues GetArgValues(bool allowArray, CalcValueType? requestType = null)
        {
            return GetArgValues(0, this.ParamResults.Length, allowArray, requestType);
        }

        public FunctionArgValues GetArgValues(int startIndex, int count, bool allowArray, CalcValueType? requestType = null)
        {
            // The single requested type is repeated once per parameter, so every argument is
            // evaluated as the same type.
            var requestTypes = Enumerable.Repeat(requestType, count).ToArray();
            return GetArgValues(startIndex, allowArray, requestTypes);
        }

        public FunctionArgValues GetArgValues(int startIndex, bool allowArray, params CalcValueType?[] requestTypes)
        {
            // The count is limited both by the types given and by the parameters remaining after
            // startIndex. Three types for two parameters use two.
            int count = System.Math.Min(requestTypes.Length, ParamCount - startIndex);
            // A startIndex at or past the end yields an empty set whose MaxLayer is 0.
            if (count <= 0) return FunctionArgValues.GetEmpty();
            var list = new List<FunctionArgValue>();
            for (int i = 0; i < count; i++)
            {
                int paramIndex = startIndex + i;
                ParseResult paramResult = this.ParamResults[paramIndex];
                var func = GetParamCalcFunc(paramIndex, allowArray, requestTypes[i]);
                list.Add(new FunctionArgValue(paramResult, func));
            }
            return new FunctionArgValues(list.ToArray());
        }

        public CalculationHelper.CalculationFunc GetParamCalcFunc(int paramIndex, bool allowArray, CalcValueType? requestType = null)
        {
            var paramResult = this.ParamResults[paramIndex];
            // Layer > 0 marks an array argument. The message numbers parameters from 1.
            if (!allowArray && (paramResult.Layer > 0)) throw ParserHelper.ArgumentParseError(string.Format("関数 {0} の第 {1} 引数が配列になっています。単一値を指定して下さい。", Identifier, paramIndex + 1));
            // A Record argument is rejected whenever a type other than Record is requested. With
            // no requested type, it passes.
            if (requestType.HasValue && (paramResult.CalcType == CalcValueType.Record) && (requestType.Value != CalcValueType.Record)) throw ParserHelper.ArgumentParseError(string.Format("関数 {0} の第 {1} 引数にレコードは指定出来ません。", Identifier, paramIndex + 1));
            return paramResult.GetCalcFunc(requestType);
        }

        public ICalculationValue GetConstSingleValue(int paramIndex, CalcValueType? requestType = null)
        {
            if (paramIndex < 0 || paramIndex >= ParamCount) return null;
            var paramResult = ParamResults[paramIndex];
            // Only constant, non-array parameters are read. The evaluator is invoked with a null
            // context, and any other parameter yields null.
            if (paramResult.IsConst && !paramResult.IsArray)
            {
                return GetParamCalcFunc(paramIndex, false, requestType).Invoke(null);
            }
            return null;
        }

        public void VerifyNumberType()
        {
            // Parameters with an unspecified data type pass, and every other parameter must have
            // the Number calculation type.
            if (ParamResults.Any(r => !r.CellInfo.IsDataTypeUnspecified && r.CalcType != CalcValueType.Number)) throw ParserHelper.ArgumentParseError("関数 " + Identifier + " には数値型(日時も可)の引数を指定してください。");
        }

        public CellDataInfo GetNumberCellDataInfo()
        {
            foreach (var paramResult in ParamResults)
            {
                var cellInfo = paramResult.CellInfo;
                // Returns the first parameter whose actual type is Number, so its formatting is
                // reused. If there is none, default Number info is returned.
                if (!cellInfo.IsDataTypeUnspecified && (cellInfo.ActualDataType == DataType.Number)) return cellInfo;
            }
            return CellDataInfo.Get(DataType.Number);
        }
    }

    internal class FunctionArgValues
    {
        public FunctionArgValue[] ArgValues { get; }
        public int MaxLayer { get; }

        public FunctionArgValues(FunctionArgValue[] argValues)
        {
            this.ArgValues = argValues;
            // This is the deepest array layer among the arguments, or 0 when there are none.
            this.MaxLayer = argValues.Length == 0 ? 0 : argValues.Max(a => a.ParamResult.Layer);
        }

        public static FunctionArgValues GetEmpty()
        {
            return new FunctionArgValues(new FunctionArgValue[0]);
        }

        public ICalculationValue GetConstSingleValue(int index)
        {
            if ((index < 0) || (index >= ArgValues.Length)) return null;
            var argValue = ArgValues[index];
            var paramResult = argValue.ParamResult;
            if (paramResult.IsConst && !paramResult.IsArray)
            {
                return argValue.Func.Invoke(null);
            }
            return null;
        }
    }

    internal class FunctionArgValue
    {
        public ParseResult ParamResult { get; }
        public CalculationHelper.CalculationFunc Func { get; }

        public FunctionArgValue(ParseResult paramResult, CalculationHelper.CalculationFunc func)
        {
            this.ParamResult = paramResult;
            this.Func = func;
        }
    }
}
