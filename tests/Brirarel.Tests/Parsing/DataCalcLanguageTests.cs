using System.Collections.Generic;
using System.Linq;
using Brirarel.DataCalc;
using Infragistics.Documents;
using Infragistics.Documents.Parsing;
using Xunit;

namespace Brirarel.Tests.Parsing
{
    public class DataCalcLanguageTests
    {
        /// <summary>
        /// Parse runs synchronously after the text is appended, so the tree is complete when it is
        /// read.
        /// </summary>
        private static SyntaxTree Parse(LanguageBase language, string text)
        {
            var document = new TextDocument { Language = language };
            document.Append(text);
            document.Parse();
            return document.SyntaxTree;
        }

        /// <summary>
        /// The tree as text: a node with one child shows only that child, a token shows its text after ':'.
        /// </summary>
        private static string Shape(SyntaxNode node)
        {
            if (node.IsTokenNode)
            {
                // A token with no text, such as End, shows only its symbol name.
                return node.Symbol.Name + (node.GetText().Length > 0 ? ":" + node.GetText() : "");
            }
            // Nodes with one child are collapsed, so the precedence chain disappears and only
            // nodes that combine parts remain.
            if (node.ChildCount == 1)
            {
                return Shape(node.GetChild(0));
            }
            return node.Symbol.Name + (node.ChildCount == 0 ? "" : "(" + string.Join(" ", node.Children().Select(Shape)) + ")");
        }

        /// <summary>
        /// The formula text as ExpressionResult rebuilds it: the leaves with their leading whitespace.
        /// </summary>
        private static string Leaves(SyntaxNode node)
        {
            // GetText(true) includes the whitespace before a leaf, so joining the leaves gives
            // back the whole text.
            return node.ChildCount == 0 ? node.GetText(true) : string.Concat(node.Children().Select(Leaves));
        }

        private static IEnumerable<SyntaxNode> Tokens(SyntaxNode node)
        {
            // Tokens come out depth-first in text order, so Last finds the last matching token in
            // the formula.
            return node.IsTokenNode ? new[] { node } : node.Children().SelectMany(Tokens);
        }

        [Fact]
        public void CharacterCheck_ClassifiesPlainQuotedAndBracketedParts()
        {
            // Inside brackets, ' escapes the ] that follows; inside quotes, "" stands for one
            // quote. The check language only splits the text into plain, bracketed and quoted
            // parts.
            var root = Parse(DataCalcCharCheckLanguage.Instance, "SUM([a']b]) & \"[x]\"\"\" ").RootNode;

            Assert.False(root.ContainsDiagnostics);
            Assert.Equal("CharacterCheckData", root.Symbol.Name);
            Assert.Equal(
                new[] { "NotQuotedString", "DbItemValue", "NotQuotedString", "StringValue", "EndOfStreamToken" },
                root.Children().Select(c => c.Symbol.Name));
            // The doubled quote inside the string is one StrDoubleQuote token, not the end of the
            // string.
            Assert.Equal("StringValue(DoubleQuote:\" StringPart:[x] StrDoubleQuote:\"\" DoubleQuote:\")", Shape(root.GetChild(3)));
            // The ' escape keeps the ] as part of the item name instead of closing the brackets.
            Assert.Equal("DbItemValue(DiStart:[ DiPartName:a DiEscChar:'] DiPartName:b DiEnd:])", Shape(root.GetChild(1)));
        }

        /// <summary>
        /// The first case shows the precedence: % binds tighter than unary minus, which may follow
        /// ^. Then ^ binds tighter than *, * tighter than +, and + and - group from the left.
        /// </summary>
        [Theory]
        [InlineData("1+2*3^-4%-5", "SubtractExpression(AddExpression(NumberValue:1 PlusToken:+ MultiplyExpression(NumberValue:2 AsteriskToken:* ExponentExpression(NumberValue:3 CaretToken:^ UnaryMinusExpression(MinusToken:- PercentExpression(NumberValue:4 PercentToken:%))))) MinusToken:- NumberValue:5)")]
        [InlineData("[a]&\"b\"<=true", "ComparingExpression(ConcatenationExpression(DbItemValue(DiStart:[ DiFieldPath(DiField(DiItemName(DiPartName:a End) End) End) DiEnd:]) AmpersandToken:& StringValue(DoubleQuote:\" StringPart:b DoubleQuote:\")) CompLE:<= TrueValue:true)")]
        [InlineData("F()/(G({1,2;3},\"x\"))", "DivideExpression(FunctionExpression(Identifier:F OpenParen:( FunctionParams CloseParen:)) SlashToken:/ ParenthesizedExpression(OpenParen:( FunctionExpression(Identifier:G OpenParen:( FunctionParams(ArrayExpression(ArrayStart:{ NumberValue:1 CommaToken:, NumberValue:2 SemicolonToken:; NumberValue:3 ArrayEnd:}) CommaToken:, StringValue(DoubleQuote:\" StringPart:x DoubleQuote:\") End) CloseParen:)) CloseParen:)))")]
        public void Formula_ParsesIntoOperatorTree(string formula, string expected)
        {
            var root = Parse(DataCalcLanguage.Instance, formula).RootNode;

            Assert.False(root.ContainsDiagnostics);
            Assert.Equal("Expression", root.Symbol.Name);
            // The Expression root holds the formula followed by EndOfStreamToken.
            Assert.Equal(expected + " EndOfStreamToken", string.Join(" ", root.Children().Select(Shape)));
        }

        /// <summary>
        /// "[]" parses as an item with no path. The other cases cover the // link, the .n option,
        /// ../ for the parent, ids such as B.1, and the records:, record: and info: prefixes.
        /// </summary>
        [Theory]
        [InlineData("[]", "DbItemValue(DiStart:[ End DiEnd:])")]
        [InlineData("[顧客//分類.n]", "DbItemValue(DiStart:[ DiFieldPath(DiField(DiItemName(DiPartName:顧客 End) End) DiLink:// DiField(DiItemName(DiPartName:分類 End) End) DiOptions:.n End) DiEnd:])")]
        [InlineData("[/B.1/../F.0.2]", "DbItemValue(DiStart:[ DiFieldPath(DiRootBand(DiSlash:/ End) DiChildBand(DiBandId:B.1 DiSlash:/) DiParent:../ DiField(DiFieldId:F.0.2 End) End) DiEnd:])")]
        [InlineData("[records:T.3F.0.1]", "DbItemValue(DiStart:[ DiRefRecordsPath(DiRefRecordsPrefix:records: DiRefRecordsNameOrId(DiTableId:T.3 DiFieldId:F.0.1 End) End) DiEnd:])")]
        [InlineData("[record:a':b:12]", "DbItemValue(DiStart:[ DiRecordPath(DiRecordPrefix:record: DiRecordNameOrId(DiItemName(DiPartName:a DiEscChar:': DiPartName:b End) DiColon:: DiItemName(DiPartName:12 End) End) End) DiEnd:])")]
        [InlineData("[info:table-name]", "DbItemValue(DiStart:[ DiInfoPath(DiInfoPrefix:info: DiItemName(DiPartName:table-name End) End) DiEnd:])")]
        public void DbItem_ParsesIntoPathTree(string formula, string expected)
        {
            var root = Parse(DataCalcLanguage.Instance, formula).RootNode;

            Assert.False(root.ContainsDiagnostics);
            Assert.Equal(expected, Shape(root.GetChild(0)));
        }

        [Fact]
        public void SyntaxError_YieldsDiagnosticAndKeepsText()
        {
            // The first digit is a full-width character, which this grammar does not accept.
            const string formula = "１+2 ";
            var tree = Parse(DataCalcLanguage.Instance, formula);

            Assert.True(tree.RootNode.ContainsDiagnostics);
            Assert.NotEmpty(tree.Diagnostics.Select(d => d.Message));
            // Even with a diagnostic, the leaves keep every character of the input.
            Assert.Equal(formula, Leaves(tree.RootNode));
        }

        [Fact]
        public void Text_RebuildsExactlyFromTheLeaves()
        {
            // The formula has CRLF, LF, a tab, a space inside brackets and trailing spaces, and
            // all of them must survive.
            const string formula = "SUM(IF(\r\n   [records:案件!担当者/進捗//売上対象]=\"Yes \",\n\t[a b] , \"\"))  ";
            var root = Parse(DataCalcLanguage.Instance, formula).RootNode;

            Assert.False(root.ContainsDiagnostics);
            Assert.Equal(formula, Leaves(root));
            Assert.Equal(formula, root.GetText(true));
            var comma = Tokens(root).Last(t => t.Symbol.Name == "CommaToken");
            Assert.Equal(",", comma.GetText());
            // GetText(true) adds the whitespace before the token; GetText() gives only the token
            // itself.
            Assert.Equal(" ,", comma.GetText(true));
        }
    }
}
