/*
 * Wraps the outcome of parsing a formula: the parse result, its expression info, the collected
 * errors, the syntax tree, and a map from syntax nodes to database item elements. GetExpression
 * rebuilds the formula text by walking the tree and replacing mapped nodes with the element's
 * input, display or save text. GetProperty turns the parse result into a per-cell calculation
 * delegate that converts the computed ICalculationValue into a typed value, flattening nested
 * results according to Layer. When errors exist, that delegate throws instead of computing.
 * GetResultString gives the first error message or the summary from ParseResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DataStructure.Conversion;
using DataStructure.Util;
using Infragistics.Documents.Parsing;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 数式パースの結果。
    /// </summary>
    public class ExpressionResult
    {
        public ParseResult ParseResult { get; }

        public ExpressionInfo ExpressionInfo { get; }

        /// <summary>
        /// Copied out of the ParseErrorList with ToArray at construction, so errors added to that
        /// list afterwards do not appear here.
        /// </summary>
        public ParseErrorItem[] Errors { get; }

        public bool HasError => Errors.Length != 0;

        private readonly SyntaxTree _syntaxTree;
        /// <summary>
        /// Nodes found in this map are rendered from their element's text, and their children are
        /// not visited; all other nodes fall back to the source text.
        /// </summary>
        private readonly Dictionary<SyntaxNode, IDbItemElement> _nodeDbItemElementDic;

        internal ExpressionResult(ParseResult result, ExpressionInfo expressionInfo, ParseErrorList errors, SyntaxTree syntaxTree, Dictionary<SyntaxNode, IDbItemElement> nodeDbItemElementDic)
        {
            ParseResult = result;
            ExpressionInfo = expressionInfo;
            Errors = errors.ToArray();
            _syntaxTree = syntaxTree;
            _nodeDbItemElementDic = nodeDbItemElementDic;
        }

        /// <summary>
        /// The Display format also collapses a multi-line formula onto one line: each line is
        /// trimmed and the lines are joined with a single space, so "a +\n   b" becomes "a + b".
        /// </summary>
        public string GetExpression(ExpressionFormat format)
        {
            string expression = GetExpressionInternal(_syntaxTree.RootNode, GetNodeConverter(format));
            if (format != ExpressionFormat.Display)
                return expression;

            return string.Join(" ", expression.Split('\n').Select(line => line.Trim()));
        }

        /// <summary>
        /// Recursive rebuild: a non-null converter result replaces the node's whole subtree, a leaf
        /// yields its own text, and any other node is the concatenation of its children in order.
        /// </summary>
        private static string GetExpressionInternal(SyntaxNode node, Func<SyntaxNode, string> converterFunc)
        {
            string str = converterFunc(node);
            if (str != null)
                return str;
            if (node.ChildCount == 0)
                return node.GetText(true);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (SyntaxNode child in node.Children(false))
                stringBuilder.Append(GetExpressionInternal(child, converterFunc));
            return stringBuilder.ToString();
        }

        private Func<SyntaxNode, string> GetNodeConverter(ExpressionFormat format)
        {
            switch (format)
            {
                case ExpressionFormat.Input:
                    return NodeConverterInput;
                case ExpressionFormat.Display:
                    return NodeConverterDisplay;
                case ExpressionFormat.Save:
                    return NodeConverterSave;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }

        /// <summary>
        /// Returns null for nodes without a mapped element, which makes GetExpressionInternal fall
        /// back to the node text or its children. The other two converters work the same way.
        /// </summary>
        private string NodeConverterInput(SyntaxNode node) => GetDbItemElement(node)?.InputText;

        private string NodeConverterDisplay(SyntaxNode node) => GetDbItemElement(node)?.DisplayText;

        private string NodeConverterSave(SyntaxNode node) => GetDbItemElement(node)?.SaveText;

        private IDbItemElement GetDbItemElement(SyntaxNode node)
        {
            // TryGetValue leaves value null when the node is missing, so no exception is raised
            // for unmapped nodes.
            _nodeDbItemElementDic.TryGetValue(node, out IDbItemElement value);
            return value;
        }

        /// <summary>
        /// Always returns a CalculationProperty with a delegate. Parse errors, and the type
        /// mismatches that GetCalculateCellFunc reports as CalculationException, are deferred: the
        /// delegate throws them when a cell is calculated, and errItem is also handed over so
        /// callers can inspect it. Only the first parse error is used.
        /// </summary>
        public CalculationProperty GetProperty(ITable thisTable, ICellValueType returnType = null)
        {
            Func<CalculationContext, object> calcCellFunc;
            ParseErrorItem errItem;
            if (HasError)
            {
                errItem = Errors[0];
                calcCellFunc = _ => CalculationHelper.ThrowRuntimeError<object>(errItem.Type, $"計算式にエラーがあります。{errItem.Message}");
            }
            else
            {
                try
                {
                    errItem = null;
                    calcCellFunc = GetCalculateCellFunc(ParseResult, returnType);
                }
                catch (CalculationException exception)
                {
                    errItem = new ParseErrorItem(exception.Type, exception.UserMsg);
                    calcCellFunc = _ => CalculationHelper.ThrowRuntimeError<object>(errItem.Type, $"計算式エラーです。{errItem.Message}");
                }
            }

            return new CalculationProperty(ParseResult, ExpressionInfo, calcCellFunc, thisTable, errItem);
        }

        /// <summary>
        /// The target type comes from returnType when given, otherwise from the parse result's
        /// actual data type. Record and non-record results must match in both directions. The
        /// returned delegate takes one of four shapes: the first non-empty leaf, a flat array, a
        /// one-element array, or a single value or null.
        /// </summary>
        private static Func<CalculationContext, object> GetCalculateCellFunc(ParseResult parseResult, ICellValueType returnType)
        {
            DataType actualDataType = returnType?.DataType ?? parseResult.CellInfo.ActualDataType;

            CalcValueType valueType = CellDataInfo.GetCalcType(actualDataType);
            // A record-valued formula cannot feed a non-record column, and the check on the next
            // branch rejects the reverse; both raise a parse error that GetProperty catches.
            if (parseResult.CalcType == CalcValueType.Record && valueType != CalcValueType.Record)
                throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidOperation, $"計算結果がレコードになるため、{actualDataType.GetName()}型に変換出来ません。");

            if (parseResult.CalcType != CalcValueType.Record && valueType == CalcValueType.Record)
                throw ParserHelper.ParseError(CalculationException.ErrorType.InvalidOperation, $"計算結果がレコード以外のデータになるため、{actualDataType.GetName()}型に変換出来ません。");

            CalculationHelper.CalculationFunc calcFunc = parseResult.GetCalcFunc(valueType);
            Func<ICalculationValue, object> converterFunc = GetConverterFunc(actualDataType, parseResult.CellInfo.LinkTableId);
            int layer = parseResult.Layer;
            // The element type makes Array.CreateInstance build typed arrays, such as double[] for
            // Number, rather than object[].
            Type elementType = DataTypeConverter.Convert(actualDataType);
            if (layer > 0)
            {
                // A nested result stored into a single-value column keeps only the first non-empty
                // leaf. For example, at layer 1 the values [empty, 5, 7] store 5.
                if ((returnType != null) && !returnType.IsMultiValue)
                {
                    return context =>
                    {
                        ICalculationValue firstValue = GetFirstCalculationValue(calcFunc(context), layer);
                        return firstValue != null ? converterFunc(firstValue) : null;
                    };
                }

                return context => GetFlatArray(calcFunc(context), layer, converterFunc, elementType);
            }

            // A scalar result stored into a multi-value column is wrapped as a one-element array;
            // an empty result gives null rather than an empty array.
            if ((returnType != null) && returnType.IsMultiValue)
            {
                return context =>
                {
                    ICalculationValue calcValue = calcFunc(context);
                    if (calcValue.IsEmpty)
                        return null;

                    object obj = converterFunc(calcValue);
                    var array = Array.CreateInstance(elementType, 1);
                    array.SetValue(obj, 0);
                    return array;
                };
            }

            return context =>
            {
                ICalculationValue calcValue = calcFunc(context);
                return calcValue.IsEmpty ? null : (object)converterFunc(calcValue);
            };
        }

        /// <summary>
        /// Picks the ICalculationValue accessor for the column type; link types resolve the record
        /// id against the linked table id captured here. The Calculation type and any unlisted
        /// value throw.
        /// </summary>
        private static Func<ICalculationValue, object> GetConverterFunc(DataType actualDataType, TableId linkTableId)
        {
            switch (actualDataType)
            {
                case DataType.ShortText:
                case DataType.LongText:
                    return value => value.Text;
                case DataType.Number:
                    return value => value.Number;
                case DataType.DateTime:
                    return value => value.GetDateTime();
                case DataType.TableLink:
                case DataType.AutoLink:
                    return value => value.GetRecordId(linkTableId);
                case DataType.Bool:
                    return value => value.Bool;
                case DataType.Calculation:
                    throw new ArgumentException($"エラー：{actualDataType}", nameof(actualDataType));
                default:
                    throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
            }
        }

        /// <summary>
        /// Depth-first search that descends layer levels and returns the first non-empty value
        /// found there, or null when every branch is empty.
        /// </summary>
        private static ICalculationValue GetFirstCalculationValue(ICalculationValue calcVal, int layer)
        {
            if (calcVal.IsEmpty)
                return null;
            if (layer <= 0)
                return calcVal;
            layer--;
            for (int i = 0, l = calcVal.Count; i < l; i++)
            {
                ICalculationValue firstCalculationValue = GetFirstCalculationValue(calcVal.GetValue(i), layer);
                if (firstCalculationValue != null)
                    return firstCalculationValue;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the top value is empty or no non-empty leaf exists, so callers never
        /// receive an empty array. For example, at layer 2 the value {{1, empty}, {2}} becomes [1,
        /// 2].
        /// </summary>
        private static object GetFlatArray(ICalculationValue calcVal, int layer, Func<ICalculationValue, object> converterFunc, Type elementType)
        {
            if (calcVal.IsEmpty)
                return null;

            var calcValList = new List<ICalculationValue>();
            GetNotEmptyCalculationValues(calcValList, calcVal, layer);
            int count = calcValList.Count;
            if (count == 0)
                return null;

            Array array = Array.CreateInstance(elementType, count);
            for (int i = 0; i < count; i++)
                array.SetValue(converterFunc(calcValList[i]), i);

            return array;
        }

        /// <summary>
        /// Empty children are skipped before recursing at every level, so values reaching layer 0
        /// are added without another check. Leaves are collected in depth-first order.
        /// </summary>
        private static void GetNotEmptyCalculationValues(List<ICalculationValue> list, ICalculationValue calcVal, int layer)
        {
            if (layer > 0)
            {
                layer--;
                for (int i = 0, l = calcVal.Count; i < l; i++)
                {
                    ICalculationValue childValue = calcVal.GetValue(i);
                    if (!childValue.IsEmpty)
                        GetNotEmptyCalculationValues(list, childValue, layer);
                }

                return;
            }

            list.Add(calcVal);
        }

        public string GetResultString(IDatabase db)
        {
            if (HasError)
                return Errors[0].Message;
            return ParseResult.GetResultString(db);
        }

        /// <summary>
        /// Marked Conditional("DEBUG"), so calls to this method and to DumpTokens are compiled out
        /// of builds without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public void DumpSyntaxTree()
        {
            // ReSharper disable once UnusedVariable
            SyntaxTree syntaxTree = _syntaxTree;
        }

        [Conditional("DEBUG")]
        public void DumpTokens()
        {
            // ReSharper disable once UnusedVariable
            SyntaxTree syntaxTree = _syntaxTree;
        }
    }
}
