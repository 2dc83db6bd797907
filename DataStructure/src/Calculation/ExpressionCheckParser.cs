/*
 * Produces a readable error message for an expression text, or null when it finds nothing to
 * report. The text is parsed with a character-check language; if that parse reports diagnostics,
 * no detail is returned. Otherwise the text outside string literals and database-item references
 * is gathered, checked first for characters outside ASCII and then for bracket balance. The first
 * failing check's message is returned.
 */
using Brirarel.DataCalc;
using Infragistics.Documents.Parsing;
using System.Text;
using UtilitiesLib.Log;
using Infragistics.Documents.Parsing.Tokenization;

namespace DataStructure.Calculation
{
    internal class ExpressionCheckParser
    {
        private static readonly Logger Log = Logger.Get(nameof(ExpressionCheckParser), null);

        /// <summary>
        /// Carries the first check failure's message back to Parse, where it becomes the return
        /// value.
        /// </summary>
        class ParserException : System.Exception
        {
            public ParserException(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// Null or empty input gets no detail.
        /// </summary>
        public static string GetErrorDetail(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return null;
            }
            var parser = new ExpressionCheckParser();
            return parser.Parse(expression);
        }

        private string Parse(string expression)
        {
            var document = new Infragistics.Documents.TextDocument();
            document.Language = DataCalcCharCheckLanguage.Instance;
            document.Append(expression);
            document.Parse();

            var rootNode = document.SyntaxTree.RootNode;
            // When the parse reports diagnostics, Parse returns null and leaves the error message
            // to whatever reported them.
            if (rootNode.ContainsDiagnostics)
            {
                return null;
            }

            string nonString = GetNonString(rootNode);

            try
            {
                // A full-width character is reported before any bracket problem in the same text.
                CheckZenkakuError(nonString);
                CheckBrackets(nonString);
            }
            catch (ParserException ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Allowed characters are printable ASCII from space to tilde, plus tab, CR and LF;
        /// anything else, such as a full-width digit, fails.
        /// </summary>
        private static void CheckZenkakuError(string str)
        {
            foreach (var c in str)
            {
                if (c < ' ' || c > '~')
                {
                    switch (c)
                    {
                        case '\t':
                        case '\r':
                        case '\n':
                            break;
                        default:
                            throw new ParserException($"文字 '{c}' は不正です。数値・記号・関数名は半角にして下さい。");
                    }
                }
            }
        }

        /// <summary>
        /// A closing bracket with no opening one fails at once, so "())" fails at the third
        /// character. Unclosed openings are reported after the scan, with round brackets checked
        /// before curly ones.
        /// </summary>
        private static void CheckBrackets(string str)
        {
            int round = 0;
            int curly = 0;
            foreach (var c in str)
            {
                switch (c)
                {
                    case '(':
                        round++;
                        break;
                    case ')':
                        round--;
                        if (round < 0)
                        {
                            throw new ParserException($"')' が多過ぎます。");
                        }
                        break;
                    case '{':
                        curly++;
                        break;
                    case '}':
                        curly--;
                        if (curly < 0)
                        {
                            throw new ParserException($"'}}' が多過ぎます。");
                        }
                        break;
                }
            }
            if (round > 0)
            {
                throw new ParserException($"'(' に対する ')' がありません。");
            }
            if (curly > 0)
            {
                throw new ParserException($"'{{' に対する '}}' がありません。");
            }
        }

        /// <summary>
        /// Reads only the root's direct children. String literals, database-item values and any
        /// other symbols are dropped, so quoted text and item names are not checked.
        /// </summary>
        private static string GetNonString(SyntaxNode rootNode)
        {
            var builder = new StringBuilder();
            foreach (var child in rootNode.Children(false))
            {
                switch (child.Symbol.Name)
                {
                    case "NotQuotedString":
                        builder.Append(child.GetText(false));
                        break;
                    case "StringValue":
                        break;
                    case "DbItemValue":
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
