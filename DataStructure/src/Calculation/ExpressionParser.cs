/*
 * Turns a calculation expression string into an ExpressionResult that holds the ParseResult, the
 * items it uses and any errors. ParseDirect rejects empty input and a leading '=', parses the text
 * with a TextDocument and, if the tree has no diagnostics, walks it with ParseInternal.
 * ParseInternal dispatches on each node's grammar symbol to builders for literals, arrays,
 * operators, functions and DB item paths. Per-call state lives in fields that ParseDirect creates
 * before the walk and clears afterwards. CalculationException failures, including those from the
 * registered check actions, become error-list entries instead of propagating.
 */
namespace DataStructure.Calculation
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using global::Infragistics.Documents.Parsing;
    using global::Infragistics.Documents;
    using global::Brirarel.DataCalc;
    using global::DataStructure.Calculation.Function;
    using global::UtilitiesLib.Basic;
    using global::UtilitiesLib.Log;

    using static global::DataStructure.Calculation.CalculationHelper;
    using static global::DataStructure.Calculation.ComparingOperator;    // ComparingOperator.GetOperator
    using static global::DataStructure.Calculation.ParserHelper;

    /// <summary>
    /// 計算式解析
    /// </summary>
    public class ExpressionParser
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly Logger Log = Logger.Get("ExpressionParser");

        /// <summary>
        /// 計算関数
        /// </summary>
        private static readonly FunctionSet FunctionSet = FunctionSet.Instance;

        /// <summary>
        /// BandPosition
        /// </summary>
        private readonly BandPosition _bandPosition;

        /// <summary>
        /// RefTableDictionary
        /// </summary>
        private readonly RefTableDictionary _refTableDictionary;

        /// <summary>
        /// Database
        /// </summary>
        private readonly IDatabase _db;

        /// <summary>
        /// EditingSchema
        /// </summary>
        private readonly ISchema _editingSchema;

        /// <summary>
        /// 結果のチェックアクションリスト
        /// </summary>
        private readonly List<System.Action<ParseResult>> _resultCheckActionList = new List<System.Action<ParseResult>>();

        /// <summary>
        /// ノードDB項目要素辞書
        /// </summary>
        private Dictionary<SyntaxNode, IDbItemElement> _nodeDbItemElementDic;

        /// <summary>
        /// エラーリスト
        /// </summary>
        private ParseErrorList _errorList;

        /// <summary>
        /// 使用項目情報
        /// </summary>
        private ExpressionInfo _expressionInfo;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bandPosition">バンド位置情報</param>
        /// <param name="refTableDictionary">参照表辞書</param>
        /// <param name="db">Database</param>
        internal ExpressionParser(BandPosition bandPosition, RefTableDictionary refTableDictionary, IDatabase db)
        {
            _bandPosition = bandPosition;
            _refTableDictionary = refTableDictionary;
            _db = db;
            // The editing schema is read from the band once, here. With a null band position or
            // band it stays null and is passed as null to every DbItemParser.
            _editingSchema = bandPosition?.Band?.Schema;
        }

        /// <summary>
        /// 結果のチェックアクションを追加
        /// </summary>
        /// <param name="action">チェックアクション</param>
        internal void AddResultCheckAction(System.Action<ParseResult> action)
        {
            // Actions are only ever added, never removed, so each one applies to every later
            // ParseDirect call on this parser.
            _resultCheckActionList.Add(action);
        }

        /// <summary>
        /// 計算式の解析
        /// </summary>
        /// <param name="expression">計算式</param>
        /// <param name="field">対象フィールド</param>
        /// <returns>計算式解析結果</returns>
        public ExpressionResult Parse(string expression, IField field)
        {
            // A null field gives a null resource, which using accepts without disposing anything,
            // so Parse then behaves like ParseDirect. Otherwise the scope from
            // BeginCalculateProperty is disposed after parsing, even when parsing throws.
            using (field?.BeginCalculateProperty())
            {
                return ParseDirect(expression);
            }
        }

        /// <summary>
        /// 計算式の解析
        /// </summary>
        /// <param name="expression">計算式</param>
        /// <returns>計算式解析結果</returns>
        public ExpressionResult ParseDirect(string expression)
        {
            // Per-call state is shared by the whole recursive walk. DbItemParser instances receive
            // the node map and error list, and FunctionArgs and DbItemParser receive the same
            // ExpressionInfo.
            _nodeDbItemElementDic = new Dictionary<SyntaxNode, IDbItemElement>(0);
            _errorList = new ParseErrorList();
            _expressionInfo = new ExpressionInfo(_db);

            try
            {
                // The result starts as the empty result so that every failure path (pre-check
                // error, syntax error, caught exception) still returns a result object. It is
                // replaced only after the walk and all check actions succeed.
                ParseResult result = GetEmptyResult();

                // The converted, trimmed text is used only for the empty and leading '=' checks;
                // the parser below receives the original expression. For example, a
                // whitespace-only input trims to length 0 and is reported as empty.
                var hankakuExpression = (expression ?? "").ToHankaku().Trim();
                if (hankakuExpression.Length == 0)
                {
                    _errorList.AddInvalidSyntax("計算式が空です。");
                }
                else if (hankakuExpression.StartsWith("="))
                {
                    _errorList.AddInvalidSyntax("先頭の = は不要です。");
                }

                // The document is created even when a pre-check failed, because its SyntaxTree is
                // passed to ExpressionResult on every path.
                var textDocument = new TextDocument { Language = DataCalcLanguage.Instance };

                SyntaxNode rootNode;
                if (_errorList.Count == 0)
                {
                    textDocument.Append(expression);
                    textDocument.Parse();

                    rootNode = textDocument.SyntaxTree.RootNode;

                    // Any diagnostic in the tree stops the walk. ExpressionCheckParser runs on the
                    // text only to build a more detailed message, which is appended to the syntax
                    // error.
                    if (rootNode.ContainsDiagnostics)
                    {
                        var errorDetail = ExpressionCheckParser.GetErrorDetail(expression);
                        _errorList.AddInvalidSyntax("構文エラーです。" + errorDetail);
                    }
                }
                else
                {
                    // With a null root the walk below is skipped, because the error count is
                    // already non-zero; ParseInternal is never given a null node.
                    rootNode = null;
                }

                // The count is checked again because the syntax check above may have added an
                // error. The walk runs only when no error has been recorded so far.
                if (_errorList.Count == 0)
                {
                    try
                    {
                        var parseResult = ParseInternal(rootNode);
                        // Check actions see the finished result before it is accepted, in
                        // registration order. If one throws, result stays empty and the exception
                        // is handled by the catch below, provided it is or wraps a
                        // CalculationException.
                        foreach (var resultCheckAction in _resultCheckActionList)
                        {
                            resultCheckAction(parseResult);
                        }
                        result = parseResult;
                    }
                    catch (System.Exception e) when (GetCalculationException(e) is CalculationException ex)
                    {
                        // The exception filter has already found a CalculationException somewhere
                        // in the InnerException chain. Other exceptions are not caught; they leave
                        // ParseDirect after the finally block has cleared the state.
                        switch (ex)
                        {
                            case CalculationParseException cpe:
                                if (cpe.HasCircularReference)
                                {
                                    // Only the flag is set, on the still-empty result, so callers
                                    // can tell a circular reference apart from other parse errors.
                                    result.HasCircularReference = true;
                                }
                                break;
                            case CalculationProgramException _:
                                // Program exceptions are written to the database error log as well
                                // as being added to the error list.
                                _db.WriteErrorLog("式解析エラー(プログラム)", ex);
                                break;
                        }
                        // Every caught CalculationException becomes exactly one error entry,
                        // carrying its type and its user message.
                        _errorList.AddItem(ex.Type, ex.UserMsg);
                    }
                }
                // Errors are returned inside the result rather than thrown, so callers must
                // inspect the error list.
                return new ExpressionResult(result, _expressionInfo, _errorList, textDocument.SyntaxTree, _nodeDbItemElementDic);
            }
            finally
            {
                // Clearing in finally hands the node map, error list and info object over to
                // ExpressionResult, and keeps the next call from reusing them.
                _nodeDbItemElementDic = null;
                _errorList = null;
                _expressionInfo = null;
            }
        }

        /// <summary>
        /// CalculationException を取り出す
        /// </summary>
        /// <param name="exception">例外</param>
        /// <returns>計算式例外。無ければ null</returns>
        private static CalculationException GetCalculationException(System.Exception exception)
        {
            // The search goes from the outer exception inward through InnerException and returns
            // the first CalculationException it meets. For example, a wrapper around a
            // CalculationParseException yields the inner exception.
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex is CalculationException ce)
                {
                    return ce;
                }
            }
            // Null makes the exception filter in ParseDirect false, so the exception is not caught
            // there.
            return null;
        }

        /// <summary>
        /// 解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseInternal(SyntaxNode node)
        {
            // Dispatch is by grammar symbol name. Each case verifies the child layout it expects
            // before recursing, so an unexpected tree shape fails verification instead of reading
            // the wrong child.
            var symbolName = node.Symbol.Name;

            switch (symbolName)
            {
                case "Expression":
                    // The root Expression needs at least one child, and only the first child is
                    // parsed.
                    VerifyChildMinCount(node, 1);
                    return ParseInternal(node.GetChild(0));

                case "ComparingExpression":
                    {
                        // One child means there is no comparison at this level, so the node is
                        // passed through. Three children are the left operand, the operator and
                        // the right operand.
                        switch (node.ChildCount)
                        {
                            case 1: return ParseThroughOneNode(node);
                            case 3: return ParseComparingBinaryExpression(node);
                            default: throw NewChildCountError(node);
                        }
                    }

                case "ConcatenationExpression":
                    {
                        switch (node.ChildCount)
                        {
                            case 1: return ParseThroughOneNode(node);
                            case 3: return ParseTextBinaryExpression(node, "AmpersandToken", RunConcatenationExpression);
                            default: throw NewChildCountError(node);
                        }
                    }

                // AddSubtractExpression and MultiplyDivideExpression are single-child wrappers.
                // The concrete Add, Subtract, Multiply and Divide nodes below them carry the
                // operator, and each operator token name is checked against the expected one.
                case "AddSubtractExpression":
                    return ParseThroughOneNode(node);
                case "AddExpression":
                    return ParseNumericalBinaryExpression(node, "PlusToken", RunAddExpression);
                case "SubtractExpression":
                    return ParseNumericalBinaryExpression(node, "MinusToken", RunSubtractExpression);

                case "MultiplyDivideExpression":
                    return ParseThroughOneNode(node);
                case "MultiplyExpression":
                    return ParseNumericalBinaryExpression(node, "AsteriskToken", RunMultiplyExpression);
                case "DivideExpression":
                    return ParseNumericalBinaryExpression(node, "SlashToken", RunDivideExpression);

                case "ExponentExpression":
                    {
                        switch (node.ChildCount)
                        {
                            case 1: return ParseThroughOneNode(node);
                            // For example, 2^3 is a three-child node; both sides are converted to
                            // numbers and combined by RunExponentExpression.
                            case 3: return ParseNumericalBinaryExpression(node, "CaretToken", RunExponentExpression);
                            default: throw NewChildCountError(node);
                        }
                    }

                // Percent is postfix, so the operator is child 1 and the operand is child 0. Unary
                // plus and minus are prefix, so the indices are swapped.
                case "PercentExpression":
                    return ParseNumericalUnaryExpression(node, 1, 0, "PercentToken", RunPercentExpression);
                case "UnaryExpression":
                    return ParseThroughOneNode(node);
                case "UnaryPlusExpression":
                    return ParseNumericalUnaryExpression(node, 0, 1, "PlusToken", RunPlusExpression);
                case "UnaryMinusExpression":
                    return ParseNumericalUnaryExpression(node, 0, 1, "MinusToken", RunMinusExpression);

                case "BlockExpression":
                    return ParseThroughOneNode(node);
                // Parentheses only group; the inner expression's result is returned unchanged.
                case "ParenthesizedExpression":
                    {
                        VerifyChildCount(node, 3);
                        VerifySymbol(node.GetChild(0), "OpenParen");

                        VerifySymbol(node.GetChild(2), "CloseParen");
                        return ParseInternal(node.GetChild(1));
                    }

                case "ArrayExpression":
                    {
                        VerifyChildMinCount(node, 2);
                        VerifySymbol(node.GetChild(0), "ArrayStart");
                        VerifySymbol(node.GetChild(node.ChildCount - 1), "ArrayEnd");
                        // Two children are just the brackets, so an empty array yields the same
                        // empty result as an empty string literal.
                        if (node.ChildCount == 2)
                        {
                            // 空の配列
                            return GetEmptyResult();
                        }

                        // Elements and separators alternate between the brackets, so n elements
                        // give 2n+1 children, which is always odd.
                        Verify(node.ChildCount % 2, 1, "配列の内容 node が奇数ではない。");

                        // For example, {1,2,3} has 7 children, giving (7-1)/2 = 3 elements at
                        // indices 1, 3 and 5.
                        var elementCount = (node.ChildCount - 1) / 2;
                        var elements = new ParseResult[elementCount];

                        for (var i = 0; i < elementCount; i++)
                        {
                            var elementIndex = 1 + (i * 2);

                            elements[i] = ParseInternal(node.GetChild(elementIndex));
                            // The child after an element is checked as a separator only when it is
                            // not the closing bracket. For index 5 of 7 children, 6 < 6 is false,
                            // so the last element gets no separator check.
                            if (elementIndex + 1 < node.ChildCount - 1)
                            {
                                var elementNode = node.GetChild(elementIndex + 1);
                                // A semicolon gets its own message before the generic check,
                                // because only CommaToken is accepted between elements.
                                if (elementNode.Symbol.Name == "SemicolonToken")
                                {
                                    throw SyntaxParseError("配列中の SemicolonToken は非対応です。CommaToken で区切って下さい。");
                                }
                                VerifySymbol(elementNode, "CommaToken");
                            }
                        }

                        // All elements are parsed first, and ParseValueArray then requires each
                        // one to be a constant.
                        return ParseValueArray(elements);
                    }

                case "FunctionExpression":
                    {
                        VerifyChildCount(node, 4);
                        VerifySymbol(node.GetChild(0), "Identifier");
                        VerifySymbol(node.GetChild(1), "OpenParen");
                        VerifySymbol(node.GetChild(2), "FunctionParams");
                        VerifySymbol(node.GetChild(3), "CloseParen");

                        var functionParamsNode = node.GetChild(2);

                        ParseResult[] functionParams;
                        // A FunctionParams node with no children is a call without arguments, such
                        // as f().
                        if (functionParamsNode.ChildCount == 0)
                        {
                            functionParams = new ParseResult[0];
                        }
                        else
                        {
                            // Each parameter is followed by one separator: a comma, or End after
                            // the last one. So n parameters give 2n children. For example, f(a,b)
                            // has a, Comma, b, End, so paramCount is 2, child 1 must be CommaToken
                            // and child 3 must be End.
                            var paramCount = functionParamsNode.ChildCount / 2;
                            functionParams = new ParseResult[paramCount];

                            for (var i = 0; i < paramCount; i++)
                            {
                                functionParams[i] = ParseInternal(functionParamsNode.GetChild(i * 2));
                                VerifySymbol(functionParamsNode.GetChild(i * 2 + 1), i < paramCount - 1 ? "CommaToken" : "End");
                            }
                        }

                        // The identifier text is the function name. FunctionSet resolves it and
                        // builds the result from the parsed arguments and the shared
                        // ExpressionInfo.
                        var functionArgs = new FunctionArgs(node.GetChild(0).GetText(), functionParams, _expressionInfo);
                        return FunctionSet.ParseFunction(functionArgs);
                    }

                case "PrimaryExpression":
                    return ParseThroughOneNode(node);
                case "ConstValue":
                    return ParseThroughOneNode(node);

                case "NumberValue":
                    VerifyChildCount(node, 0);
                    // A number is a leaf node, so its token text is converted directly.
                    return ParseNumberValue(node.GetText());
                case "StringValue":
                    {
                        VerifyChildMinCount(node, 2);
                        VerifySymbol(node.GetChild(0), "DoubleQuote");
                        VerifySymbol(node.GetChild(node.ChildCount - 1), "DoubleQuote");
                        // The children between the two DoubleQuote tokens are text pieces. A node
                        // with only the two quotes is an empty string, which returns the empty
                        // result rather than a text constant.
                        if (node.ChildCount == 2)
                        {
                            // 空の文字列
                            return GetEmptyResult();
                        }

                        var sb = new StringBuilder();
                        for (var i = 1; i < node.ChildCount - 1; i++)
                        {
                            var child = node.GetChild(i);
                            switch (child.Symbol.Name)
                            {
                                case "StringPart":
                                    sb.Append(child.GetText());
                                    break;
                                // A StrDoubleQuote child adds exactly one double-quote character
                                // to the text.
                                case "StrDoubleQuote":
                                    sb.Append('"');
                                    break;
                                default:
                                    // Any other child type is raised as a program error, not a
                                    // user syntax error.
                                    throw ProgramError("文字列中に想定外のノードあり：" + node);
                            }
                        }
                        return ParseTextValue(sb.ToString());
                    }
                case "TrueValue":
                    VerifyChildCount(node, 0);
                    return ParseBoolValue(true);
                case "FalseValue":
                    VerifyChildCount(node, 0);
                    return ParseBoolValue(false);

                case "DbItemValue":
                    {
                        // A DB item reference is a start token, a path node and an end token, and
                        // only the path node is parsed.
                        VerifyChildCount(node, 3);
                        VerifySymbol(node.GetChild(0), "DiStart");
                        VerifySymbol(node.GetChild(2), "DiEnd");
                        return ParseDbItemPath(node.GetChild(1));
                    }

                default:
                    // A symbol with no case here throws ArgumentOutOfRangeException. This is not a
                    // CalculationException, so ParseDirect does not catch it.
                    throw new System.ArgumentOutOfRangeException(nameof(symbolName), symbolName, null);
            }
        }

        /// <summary>
        /// 一つ目のノードで解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <param name="acceptTokens">受け入れトークン</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseThroughOneNode(SyntaxNode node, params string[] acceptTokens)
        {
            // Exactly one child is required, and its result is returned unchanged, so wrapper
            // levels of the grammar add nothing to the result.
            VerifyChildCount(node, 1);
            return ParseInternal(node.GetChild(0));
        }

        /// <summary>
        /// "&" 文字列結合
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunConcatenationExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            // Both operands have already been given Text conversion functions by
            // ParseTextBinaryExpression.
            var result = leftVal.Text + rightVal.Text;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "+" 加算
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunAddExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            var result = leftVal.Number + rightVal.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "-" 減算
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunSubtractExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            var result = leftVal.Number - rightVal.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "*" 乗算
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunMultiplyExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            var result = leftVal.Number * rightVal.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "/" 除算
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunDivideExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            var result = leftVal.Number / rightVal.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "^" べき乗
        /// </summary>
        /// <param name="leftVal">左辺値</param>
        /// <param name="rightVal">右辺値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunExponentExpression(ICalculationValue leftVal, ICalculationValue rightVal)
        {
            // For example, 2 and 3 give Math.Pow(2, 3) = 8.
            var result = System.Math.Pow(leftVal.Number, rightVal.Number);
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "%" パーセント（単項）
        /// </summary>
        /// <param name="val">値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunPercentExpression(ICalculationValue val)
        {
            // For example, 50% gives 50 / 100 = 0.5.
            var result = val.Number / 100;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "+" プラス（単項）
        /// </summary>
        /// <param name="val">値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunPlusExpression(ICalculationValue val)
        {
            // The value is returned as its Number, so unary plus still yields a numeric result.
            var result = val.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// "-" マイナス（単項）
        /// </summary>
        /// <param name="val">値</param>
        /// <returns>計算結果</returns>
        private static ICalculationValue RunMinusExpression(ICalculationValue val)
        {
            // For example, -(3) gives -3.
            var result = -val.Number;
            return CalculationValue.Get(result);
        }

        /// <summary>
        /// 比較演算子 解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseComparingBinaryExpression(SyntaxNode node)
        {
            VerifyChildCount(node, 3);
            var operatorNode = node.GetChild(1);

            // Both sides are parsed before the operator is chosen, because GetOperator picks the
            // run function and the conversion function for each side from the operator symbol and
            // both operand results.
            var leftVal = ParseInternal(node.GetChild(0));
            var rightVal = ParseInternal(node.GetChild(2));
            var op = operatorNode.GetText();

            // Both operand checks run before GetOperator, so an operand rejected here never
            // reaches operator selection.
            NotChildRecordCheck(op, leftVal, rightVal);
            SameTableCheckIfRecord(op, leftVal, rightVal);

            var comparingOperator = GetOperator(operatorNode.Symbol.Name, leftVal, rightVal);
            // A comparison always yields a Bool-typed result, whatever the operand types.
            var cellInfo = CellDataInfo.Get(DataType.Bool);

            return ParseBinaryOperation(leftVal, rightVal, comparingOperator.LeftFunc, comparingOperator.RightFunc, cellInfo, comparingOperator.RunFunc);
        }

        /// <summary>
        /// 文字列 二項演算 解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <param name="opToken">演算用のトークン文字列</param>
        /// <param name="runFunc">演算関数</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseTextBinaryExpression(SyntaxNode node, string opToken, System.Func<ICalculationValue, ICalculationValue, ICalculationValue> runFunc)
        {
            VerifyChildCount(node, 3);
            var operatorNode = node.GetChild(1);
            // The operator child must be the token the caller expects; for concatenation that is
            // AmpersandToken.
            VerifySymbol(operatorNode, opToken);

            var leftValue = ParseInternal(node.GetChild(0));
            var rightValue = ParseInternal(node.GetChild(2));
            var op = operatorNode.GetText();

            NotRecordCheck(op, leftValue, rightValue);

            // Each side is given a conversion to the Text calculation type, and the result is
            // typed ShortText whatever the operand types.
            var leftFunc = leftValue.GetCalcFunc(CalcValueType.Text);
            var rightFunc = rightValue.GetCalcFunc(CalcValueType.Text);
            var cellInfo = CellDataInfo.Get(DataType.ShortText);

            return ParseBinaryOperation(leftValue, rightValue, leftFunc, rightFunc, cellInfo, runFunc);
        }

        /// <summary>
        /// 数値(Math)二項演算 解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <param name="opToken">演算用のトークン文字列</param>
        /// <param name="runFunc">演算関数</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseNumericalBinaryExpression(SyntaxNode node, string opToken, System.Func<ICalculationValue, ICalculationValue, ICalculationValue> runFunc)
        {
            VerifyChildCount(node, 3);
            var operatorNode = node.GetChild(1);
            VerifySymbol(operatorNode, opToken);

            var leftValue = ParseInternal(node.GetChild(0));
            var rightValue = ParseInternal(node.GetChild(2));
            var op = operatorNode.GetText();

            // The operands go through the same record check as text operators, and both are
            // converted to the Number calculation type before runFunc runs.
            NotRecordCheck(op, leftValue, rightValue);

            var leftConvFunc = leftValue.GetCalcFunc(CalcValueType.Number);
            var rightConvFunc = rightValue.GetCalcFunc(CalcValueType.Number);
            // Unlike text and comparison results, the result type here depends on the operator and
            // both operands.
            var cellInfo = GetNumericalOperationCellInfo(opToken, leftValue, rightValue);
            return ParseBinaryOperation(leftValue, rightValue, leftConvFunc, rightConvFunc, cellInfo, runFunc);
        }

        /// <summary>
        /// 数値(Math)単項演算 解析
        /// </summary>
        /// <param name="node">SyntaxNode</param>
        /// <param name="opIndex">演算子位置のインデックス（位置は連番ではない場合があるので...）</param>
        /// <param name="valIndex">値位置のインデックス（位置は連番ではない場合があるので...）</param>
        /// <param name="opToken">演算用のトークン文字列</param>
        /// <param name="runFunc">演算関数</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseNumericalUnaryExpression(SyntaxNode node, int opIndex, int valIndex, string opToken, System.Func<ICalculationValue, ICalculationValue> runFunc)
        {
            // Exactly two children are required, the operator and the operand, in the order given
            // by opIndex and valIndex.
            VerifyChildCount(node, 2);
            var operatorNode = node.GetChild(opIndex);
            VerifySymbol(operatorNode, opToken);

            var valueNode = node.GetChild(valIndex);
            var value = ParseInternal(valueNode);
            var op = operatorNode.GetText();
            NotRecordCheck(op, value);

            var convFunc = value.GetCalcFunc(CalcValueType.Number);
            // Unary results are always typed Number.
            var cellInfo = CellDataInfo.Get(DataType.Number);
            return ParseUnaryOperation(value, convFunc, cellInfo, runFunc);
        }

        /// <summary>
        /// 値の配列
        /// </summary>
        /// <param name="elements">要素群</param>
        /// <returns>解析結果</returns>
        private static ParseResult ParseValueArray(ParseResult[] elements)
        {
            // The method builds one constant array value. layer tracks the nesting depth and
            // cellInfo the common element type; both are taken from the first non-empty element
            // that provides them.
            var constValues = new ICalculationValue[elements.Length];
            var layer = -1;
            CellDataInfo cellInfo = null;
            for (var i = 0; i < elements.Length; i++)
            {
                var element = elements[i];
                // Any element whose result is not a constant is refused.
                if (!element.IsConst)
                {
                    throw SyntaxParseError("配列の要素が定数ではありません。");
                }
                constValues[i] = element.ConstValue;
                // Empty elements are stored in the array but are skipped by the layer and type
                // checks.
                if (!element.ConstValue.IsEmpty)
                {
                    if (layer == -1)
                    {
                        layer = element.Layer;
                    }
                    else if (layer != element.Layer)
                    {
                        throw SyntaxParseError($"配列の階層が不一致です: {element.ConstValue}");
                    }
                    var elementCellInfo = element.CellInfo;
                    if (cellInfo == null)
                    {
                        // An element with an unspecified data type does not fix the array type;
                        // the next element with a specified type does.
                        if (!elementCellInfo.IsDataTypeUnspecified)
                        {
                            cellInfo = elementCellInfo;
                        }
                    }
                    else if (!CellDataInfo.EqualsDataType(cellInfo, elementCellInfo))
                    {
                        // Once a type is fixed, every later non-empty element must have the same
                        // data type.
                        throw SyntaxParseError("配列要素の型が不一致です。");
                    }
                }
            }

            // An array made only of empty elements is treated as having elements at layer 0.
            if (layer == -1)
            {
                // 全て空の値なら、階層 0 とする。
                layer = 0;
            }

            if (cellInfo == null)
            {
                cellInfo = CellDataInfo.GetEmpty();
            }

            // The array is one level deeper than its elements. For example, {1,2} has element
            // layer 0 and result layer 1, and {{1},{2}} gives 2.
            return GetParseResultConst(CalculationValue.Get(constValues), cellInfo, layer + 1);
        }

        /// <summary>
        /// 数値を解析
        /// </summary>
        /// <param name="text">数値文字列</param>
        /// <returns>解析結果</returns>
        private static ParseResult ParseNumberValue(string text)
        {
            // double.TryParse without a culture argument uses the current culture's number format.
            if (double.TryParse(text, out var value))
            {
                return GetParseResultConst(CalculationValue.Get(value), CellDataInfo.Get(DataType.Number), 0);
            }

            throw SyntaxParseError("数値として認識出来ません：" + text);
        }

        /// <summary>
        /// 文字列を解析
        /// </summary>
        /// <param name="text">文字列</param>
        /// <returns>解析結果</returns>
        private static ParseResult ParseTextValue(string text)
        {
            // Text literals are ShortText constants at layer 0, the same layer as number and
            // boolean literals.
            return GetParseResultConst(CalculationValue.Get(text), CellDataInfo.Get(DataType.ShortText), 0);
        }

        /// <summary>
        /// ブール値を解析 解析
        /// </summary>
        /// <param name="b">ブール値</param>
        /// <returns>解析結果</returns>
        private static ParseResult ParseBoolValue(bool b)
        {
            return GetParseResultConst(CalculationValue.Get(b), CellDataInfo.Get(DataType.Bool), 0);
        }

        /// <summary>
        /// ＤＢ項目パス解析
        /// 項目パス |名称|でレコードはオブジェクト型。テーブル項目はその値。
        /// </summary>
        /// <param name="node">項目パスのルートノード</param>
        /// <returns>解析結果</returns>
        private ParseResult ParseDbItemPath(SyntaxNode node)
        {
            // A new DbItemParser is created for each path. It shares this call's node map, error
            // list and ExpressionInfo, so whatever it records ends up in the ExpressionResult.
            var p = new DbItemParser(_nodeDbItemElementDic, _refTableDictionary, _errorList, _expressionInfo, _editingSchema);

            var diType = node.Symbol.Name;
            // Every path kind except a bare End node ends with an End child.
            if (diType != "End")
            {
                VerifySymbol(node.GetChild(node.ChildCount - 1), "End");
            }
            switch (diType)
            {
                case "DiFieldPath":
                    VerifyChildMinCount(node, 1);
                    // A field path passes all of its children, including the trailing End,
                    // together with the band position.
                    return p.ParseDiFieldPath(node.Children(), _bandPosition);

                case "DiRefRecordsPath":
                    VerifyChildMinCount(node, 3);
                    VerifySymbol(node.GetChild(0), "DiRefRecordsPrefix");
                    VerifySymbol(node.GetChild(1), "DiRefRecordsNameOrId");
                    // The children after the prefix and name are passed as the rest of the path.
                    // The table is null when there is no band position.
                    return p.ParseDiRefRecordsPath(node.GetChild(1), node.Children().Skip(2), _bandPosition?.Table);

                case "DiRecordPath":
                    VerifyChildMinCount(node, 3);
                    VerifySymbol(node.GetChild(0), "DiRecordPrefix");
                    VerifySymbol(node.GetChild(1), "DiRecordNameOrId");
                    return p.ParseDiRecordPath(node.GetChild(1), node.Children().Skip(2), _db);

                case "DiValueListPath":
                    // This path kind is recognised but always rejected with a RefItem error.
                    throw ParseError(CalculationException.ErrorType.RefItem, "現在のバージョンでは対応していません：" + node.GetText(false));

                case "DiInfoPath":
                    VerifyChildMinCount(node, 3);
                    VerifySymbol(node.GetChild(0), "DiInfoPrefix");
                    VerifySymbol(node.GetChild(1), "DiItemName");
                    // Info paths use the static parser method, which receives only the name node
                    // and the band position and none of the per-call state.
                    return DbItemParser.ParseDiInfoPath(node.GetChild(1), _bandPosition);

                case "End":
                    // A bare End node is handled as a field path made of that single node.
                    return p.ParseDiFieldPath(new[] { node }, _bandPosition);

                default:
                    // Any other path symbol is raised as a program error.
                    throw ProgramError("未対応: " + diType);
            }
        }

        /// <summary>
        /// デバッグ表示
        /// </summary>
        /// <param name="expression">計算式</param>
        /// <param name="diagnostics">Diagnostic群</param>
        [Conditional("DEBUG")]
        private static void DumpDiagnostics(string expression, IEnumerable<NodeDiagnostic> diagnostics)
        {
            // Because of Conditional("DEBUG"), calls to this method are removed from builds
            // without the DEBUG symbol.
            var firstDiag = true;
            foreach (var diag in diagnostics)
            {
                if (firstDiag)
                {
                    firstDiag = false;
                }
            }
        }
    }
}
