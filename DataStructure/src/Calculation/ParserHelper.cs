/*
 * Builds ParseResult nodes for a formula parser: constant values, deferred calculation functions,
 * and unary or binary operations whose operands are folded into a constant at parse time when all
 * of them are constant. Operands with a nonzero layer hold nested values, and the operation is
 * applied element by element, recursing one nesting level per layer. Checks that reject record
 * operands throw exceptions made by the ParseError factories, while the Verify methods assert on
 * syntax nodes. Because the Verify and assert methods are Conditional, defining PARSING_ASSERT
 * here keeps the calls made inside this file compiled in, such as their calls to ParseAssert.
 */
#define PARSING_ASSERT

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Infragistics.Documents.Parsing;
using UtilitiesLib.Log;


namespace DataStructure.Calculation
{
    /// <summary>
    /// AST解析用ヘルパー
    /// </summary>
    public static class ParserHelper
    {
        private static readonly Logger Log = Logger.Get(nameof(ParserHelper));

        /// <summary>
        /// Constant result holding an empty value and empty cell info, at layer 0 unless a layer is
        /// given.
        /// </summary>
        public static ParseResult GetEmptyResult(int layer = 0)
        {
            return GetParseResultConst(CalculationValue.GetEmpty(), CellDataInfo.GetEmpty(), layer);
        }

        /// <summary>
        /// Same as GetParseResultFunc but keeps the reference info of cellInfo, so the result still
        /// tells which database item it reads.
        /// </summary>
        public static ParseResult GetParseResultFuncForDbItem(
            CalculationHelper.CalculationFunc calcFunc,
            CellDataInfo cellInfo,
            int layer)
        {
            // The only difference from GetParseResultFunc is that false is passed as the second
            // constructor argument instead of true.
            return new ParseResult(cellInfo, false, layer, calcFunc, null);
        }

        /// <summary>
        /// Wraps a function that is only evaluated later against a context, so the value is not
        /// known at parse time.
        /// </summary>
        public static ParseResult GetParseResultFunc(
            CalculationHelper.CalculationFunc calcFunc,
            CellDataInfo cellInfo,
            int layer)
        {
            return new ParseResult(cellInfo, true, layer, calcFunc, null);
        }

        /// <summary>
        /// Wraps a value already computed at parse time; no function is stored.
        /// </summary>
        public static ParseResult GetParseResultConst(ICalculationValue calcValue, CellDataInfo cellInfo, int layer)
        {
            return new ParseResult(cellInfo, true, layer, null, calcValue);
        }

        /// <summary>
        /// Only plus and minus get date-aware typing; any other operator token, such as
        /// multiplication, is typed as Number.
        /// </summary>
        public static CellDataInfo GetNumericalOperationCellInfo(string opToken, ParseResult first, ParseResult second)
        {
            if (opToken == "PlusToken" || opToken == "MinusToken")
            {
                return GetPlusMinusOperationCellInfo(first, second);
            }

            // 本来であれば数値以外もありえるが、数値型にしておく
            return CellDataInfo.Get(DataType.Number);
        }

        // 日付型との四則演算に対応
        private static CellDataInfo GetPlusMinusOperationCellInfo(ParseResult left, ParseResult right)
        {
            DataType lt = left.CellInfo.ActualDataType;
            DataType rt = right.CellInfo.ActualDataType;

            // When exactly one side is DateTime, the result takes that side's cell info, so date +
            // 3 or 3 + date stays a date. Date - date and number + number both fall through to
            // Number.
            if (lt == DataType.DateTime && rt != DataType.DateTime)
            {
                return left.CellInfo;
            }
            
            if (lt != DataType.DateTime && rt == DataType.DateTime)
            {
                return right.CellInfo;
            }

            // 本来であれば数値以外もありえるが、数値型にしておく
            return CellDataInfo.Get(DataType.Number);
        }

        public static ParseResult ParseUnaryOperation(
            ParseResult result,
            CalculationHelper.CalculationFunc resultFunc,
            CellDataInfo resultCellInfo,
            Func<ICalculationValue, ICalculationValue> runFunc)
        {
            int resultLayer = result.Layer;

            // A constant operand needs no context, so its function is called with null and the
            // operation runs now, giving a constant result.
            if (result.IsConst)
            {
                return GetParseResultConst(
                    RunUnaryOperation(resultFunc(null), resultLayer, runFunc),
                    resultCellInfo,
                    resultLayer);
            }

            // At layer 0 the value is not nested, so runFunc is applied directly without the
            // recursive walk.
            if (resultLayer == 0)
            {
                return GetParseResultFunc(context =>
                {
                    ICalculationValue rv = resultFunc(context);
                    return runFunc(rv);
                }, resultCellInfo, resultLayer);
            }

            // For nested values, the context is evaluated first and RunUnaryOperation then maps
            // runFunc over each element.
            return GetParseResultFunc(context => RunUnaryOperation(resultFunc(context), resultLayer, runFunc), resultCellInfo, resultLayer);
        }

        public static ParseResult ParseBinaryOperation(
            ParseResult left,
            ParseResult right,
            CalculationHelper.CalculationFunc leftFunc,
            CalculationHelper.CalculationFunc rightFunc,
            CellDataInfo resultCellInfo,
            Func<ICalculationValue, ICalculationValue, ICalculationValue> runFunc)
        {
            // The result is as deeply nested as the deeper operand, e.g. layers 0 and 2 give layer
            // 2.
            int copeLayer = Math.Max(left.Layer, right.Layer);

            // When both operands are constant, the operation is folded at parse time by calling
            // both functions with a null context.
            if (left.IsConst && right.IsConst)
            {
                ICalculationValue leftVal = leftFunc(null);
                ICalculationValue rightVal = rightFunc(null);
                return GetParseResultConst(
                    RunBinaryOperation(leftVal, left.Layer, rightVal, right.Layer, runFunc),
                    resultCellInfo,
                    copeLayer);
            }

            // With both layers at 0, neither value is nested, so runFunc is applied to the two
            // values directly.
            if (copeLayer == 0)
            {
                return GetParseResultFunc(context =>
                {
                    ICalculationValue lv = leftFunc(context);
                    ICalculationValue rv = rightFunc(context);
                    return runFunc(lv, rv);
                }, resultCellInfo, copeLayer);
            }

            // Otherwise both operands are evaluated against the context and combined element by
            // element, using each operand's own layer.
            return GetParseResultFunc(
                context =>
                {
                    ICalculationValue lv = leftFunc(context);
                    ICalculationValue rv = rightFunc(context);
                    return RunBinaryOperation(lv, left.Layer, rv, right.Layer, runFunc);
                },
                resultCellInfo,
                copeLayer);
        }

        /// <summary>
        /// Recurses one level per layer and applies runFunc only at layer 0. E.g. layer 1 with a
        /// 3-element value calls runFunc on each element and returns a new 3-element value.
        /// </summary>
        private static ICalculationValue RunUnaryOperation(ICalculationValue val, int layer, Func<ICalculationValue, ICalculationValue> runFunc)
        {
            if (layer <= 0)
            {
                return runFunc(val);
            }

            layer--;

            int count = val.Count;
            ICalculationValue[] resultArray = new ICalculationValue[count];
            for (int i = 0; i < count; i++)
            {
                resultArray[i] = RunUnaryOperation(val.GetValue(i), layer, runFunc);
            }
                
            return CalculationValue.Get(resultArray);
        }

        private static ICalculationValue RunBinaryOperation(
            ICalculationValue leftVal,
            int leftLayer,
            ICalculationValue rightVal,
            int rightLayer,
            Func<ICalculationValue, ICalculationValue, ICalculationValue> runFunc)
        {
            // Recursion stops only when both layers reach 0 or below. A shallower operand
            // therefore keeps going below 0 while the deeper one is still being walked.
            if (leftLayer <= 0 && rightLayer <= 0)
            {
                return runFunc(leftVal, rightVal);
            }

            leftLayer--;
            rightLayer--;

            // The loop runs to the longer operand's count. E.g. counts 2 and 3 give 3 results, and
            // GetValue(2) is still called on the 2-element side.
            int count = Math.Max(leftVal.Count, rightVal.Count);
            ICalculationValue[] resultArray = new ICalculationValue[count];
            for (int i = 0; i < count; i++)
            {
                resultArray[i] = RunBinaryOperation(
                    leftVal.GetValue(i),
                    leftLayer,
                    rightVal.GetValue(i),
                    rightLayer,
                    runFunc);
            }

            return CalculationValue.Get(resultArray);
        }

        /// <summary>
        /// Rejects the operation if any operand is a record. With no operands the check passes.
        /// </summary>
        public static void NotRecordCheck(string op, params ParseResult[] parseResults)
        {
            if (parseResults.Any(parseResult => parseResult.CalcType == CalcValueType.Record))
            {
                throw ParseError(
                    CalculationException.ErrorType.InvalidOperation,
                    "レコードに対する " + op + " は出来ません。フィールドを指定してください。");
            }
        }

        /// <summary>
        /// Only records from a child band are rejected; records from other bands and all non-record
        /// operands pass.
        /// </summary>
        public static void NotChildRecordCheck(string op, params ParseResult[] parseResults)
        {
            if (parseResults.Any(parseResult => parseResult.CalcType == CalcValueType.Record && parseResult.CellInfo.IsChildBand))
            {
                throw ParseError(
                    CalculationException.ErrorType.InvalidOperation,
                    "子レコードに対する " + op + " は出来ません。レコードやフィールドを指定してください。");
            }
        }

        public static void SameTableCheckIfRecord(string op, ParseResult left, ParseResult right)
        {
            // An operand whose data type is unspecified is never counted as a record, and the
            // else-if below does not count it as a non-record either.
            bool leftIsRecord = !left.CellInfo.IsDataTypeUnspecified && left.CalcType == CalcValueType.Record;
            bool rightIsRecord = !right.CellInfo.IsDataTypeUnspecified && right.CalcType == CalcValueType.Record;

            if (!leftIsRecord && !rightIsRecord)
            {
                return;
            }

            // Two records must link to the same table. One record paired with a specified
            // non-record is rejected, while one record paired with an unspecified operand passes.
            if (leftIsRecord && rightIsRecord)
            {
                TableId leftTableId = left.CellInfo.LinkTableId;
                TableId rightTableId = right.CellInfo.LinkTableId;

                if (leftTableId != rightTableId)
                {
                    throw ParseError(
                        CalculationException.ErrorType.InvalidOperation,
                        "テーブルが違うレコードの " + op + " は出来ません。左辺と右辺で同じテーブルのレコードを指定してください。");
                }
            }
            else if ((!left.CellInfo.IsDataTypeUnspecified && left.CalcType != CalcValueType.Record)
                || (!right.CellInfo.IsDataTypeUnspecified && right.CalcType != CalcValueType.Record))
            {
                throw ParseError(
                    CalculationException.ErrorType.InvalidOperation,
                    "レコードとレコード以外との " + op + " は出来ません。左辺と右辺でどちらもレコードを指定してください。");
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so the caller writes throw
        /// ParseError(...).
        /// </summary>
        public static CalculationParseException ParseError(CalculationException.ErrorType errorType, string userMsg, IField field = null)
        {
            return new CalculationParseException(errorType)
            {
                UserMsg = userMsg, 
                Field = field
            };
        }

        /// <summary>
        /// Besides the user message, this marks the exception with HasCircularReference and
        /// attaches the field.
        /// </summary>
        public static CalculationParseException CircularReferenceParseError(IField field)
        {
            var e = ParseError(
                CalculationException.ErrorType.CircularReference,
                "[" + field.Name + "] の参照は循環しています。",
                field);
            e.HasCircularReference = true;
            return e;
        }

        public static CalculationParseException ArgumentParseError(string userMsg, IField field = null)
        {
            return ParseError(CalculationException.ErrorType.InvalidArgument, userMsg, field);
        }

        public static CalculationParseException SyntaxParseError(string userMsg, IField field = null)
        {
            return ParseError(CalculationException.ErrorType.InvalidSyntax, userMsg, field);
        }

        /// <summary>
        /// Throws the program error itself instead of returning it, so a call never completes
        /// normally.
        /// </summary>
        public static CalculationProgramException NewChildCountError(SyntaxNode node)
        {
            throw CalculationHelper.ProgramError(string.Format("{0} ChildCount不正: {1}", node.Symbol.Name, node.ChildCount));
        }

        #region Verify系

        /// <summary>
        /// Like every method in this region, calls are removed wherever PARSING_ASSERT is not
        /// defined at the call site.
        /// </summary>
        [Conditional("PARSING_ASSERT")]
        public static void VerifySymbol(SyntaxNode node, string token)
        {
            ParseAssert(node.Symbol.Name == token, "Token不正: 期待=" + token + ", 実際=" + node.Symbol.Name + "(\"" + node.GetText(false) + "\")");
        }

        [Conditional("PARSING_ASSERT")]
        public static void VerifySymbols(SyntaxNode node, string[] acceptTokens)
        {
            // A null or empty list of accepted tokens skips the check.
            if (acceptTokens == null || acceptTokens.Length == 0)
            {
                return;
            }
            string tokenName = node.Symbol.Name;
            ParseAssert(acceptTokens.Any(token => token == tokenName),
                string.Format("Token不正: 実際={1}, 期待=[{0}]", string.Join(", ", acceptTokens), tokenName));
        }

        [Conditional("PARSING_ASSERT")]
        public static void VerifyChildCount(SyntaxNode node, int count)
        {
            ParseAssert(node.ChildCount == count, string.Format("{0} ChildCount不正: 期待={1}, 実際={2}", node.Symbol.Name, count, node.ChildCount));
        }

        // ReSharper disable once UnusedMember.Global
        [Conditional("PARSING_ASSERT")]
        public static void Verify(object actual, object expected, string msg)
        {
            // Static Equals compares by value and allows either side to be null.
            ParseAssert(Equals(actual, expected), string.Format("{0}: 期待={1}, 実際={2}", msg, expected, actual));
        }

        [Conditional("PARSING_ASSERT")]
        public static void VerifyChildMinCount(SyntaxNode node, int minCount)
        {
            ParseAssert(node.ChildCount >= minCount, string.Format("{0} ChildCount不正: 最小={1}, 実際={2}", node.Symbol.Name, minCount, node.ChildCount));
        }

        /// <summary>
        /// A failed assertion is treated as a program error, not as a user syntax error.
        /// </summary>
        [Conditional("PARSING_ASSERT")]
        public static void ParseAssert(bool condition, string msg)
        {
            if (!condition)
            {
                throw CalculationHelper.ProgramError(msg);
            }
        }
        #endregion

        #region SyntaxTree系

        /// <summary>
        /// Debug aid: builds one line with a '|' for each depth level, plus Missing and Token
        /// markers, then recurses into the children with the layer increased by one.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void DumpSyntaxTree(SyntaxNode node, int layer)
        {
            // デバッグ用に残しておく
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < layer; i++)
            {
                sb.Append('|');

            }

            sb.Append(node);
            if (node.IsMissing)
            {
                sb.Append(" (Missing)");
            }

            if (node.IsTokenNode)
            {
                sb.Append(" (Token)");
            }

            foreach (SyntaxNode c in node.Children(false))
            {
                DumpSyntaxTree(c, layer + 1);
            }
        }

        /// <summary>
        /// Debug aid that walks the tokens and reads each terminal symbol's element name.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void DumpTokens(IEnumerable<Token> tokens)
        {
            // デバッグ用に残しておく
            foreach (Token t in tokens)
            {
                // ReSharper disable once UnusedVariable
                string typeName = t.TerminalSymbol.LanguageElementName;
            }
        }


        #endregion

    }
}
