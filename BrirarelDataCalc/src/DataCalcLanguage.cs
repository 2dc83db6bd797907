namespace Brirarel.DataCalc {
    using System.Collections.Generic;
    using Infragistics.Documents.Parsing;

    /// <summary>
    /// The formula language of calculation fields, auto input, auto numbers and conditions.
    /// </summary>
    /// <remarks>
    /// Formulas are Excel-like: comparisons (= &lt;&gt; &lt; &lt;= &gt; &gt;=), concatenation (&amp;), + -, * /,
    /// ^, unary + -, postfix %, parentheses, function calls such as SUM(a, b) or TEXT.D(x, "ddd"), arrays
    /// {1, 2}, numbers, TRUE/FALSE, strings with "" for a quote, and database items in brackets:
    /// [field], [band/field], [/field], [../field], [link//field], [field.n], [F.0.1],
    /// [records:table!field/field], [record:table:12], [record:T.1R.5], [info:table-name], [@list].
    /// Inside brackets ' escapes the next character. Names starting with "_" below are helper
    /// non-terminals that do not appear in the syntax tree; End is an empty node that ends a list.
    /// </remarks>
    public sealed class DataCalcLanguage : LanguageBase {

        /// <summary>
        /// Ids are handed out as FirstTerminalId + ids.Count - 1. The map already holds
        /// EndOfStreamToken, so PlusToken gets 6 and the last default token, DiStart, gets 30. The
        /// string tokens get 31 and 32, and the DbItem tokens 33 to 49.
        /// </summary>
        private const int FirstTerminalId = 6;

        /// <summary>
        /// Seeded into the id map so that _Start can name EndOfStreamToken. No lexer state defines
        /// it.
        /// </summary>
        private const int EndOfStreamTokenId = 3;

        /// <summary>
        /// Terminals of the default lexer state: name, value, and whether the value is a pattern.
        /// </summary>
        private static readonly (string Name, string Value, bool IsPattern)[] DefaultTokens = {
            ("PlusToken", "+", false), ("MinusToken", "-", false), ("AsteriskToken", "*", false), ("SlashToken", "/", false),
            ("CaretToken", "^", false), ("PercentToken", "%", false), ("AmpersandToken", "&", false),
            ("CompEQ", "=", false), ("CompNE", "<>", false), ("CompLE", "<=", false), ("CompGE", ">=", false),
            ("CompLT", "<", false), ("CompGT", ">", false),
            ("OpenParen", "(", false), ("CloseParen", ")", false), ("ArrayStart", "{", false), ("ArrayEnd", "}", false),
            ("CommaToken", ",", false), ("SemicolonToken", ";", false),
            ("TrueValue", "(?i:TRUE)", true), ("FalseValue", "(?i:FALSE)", true),
            ("NumberValue", @"([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][+-]?[0-9]+)?", true),
            ("Identifier", @"[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*", true),
            ("DoubleQuote", "\"", false), ("DiStart", "[", false),
        };

        /// <summary>
        /// Terminals inside a string; the closing DoubleQuote leaves the state.
        /// </summary>
        private static readonly (string Name, string Value, bool IsPattern)[] StringLiteralTokens = {
            ("StringPart", "[^\"]+", true), ("StrDoubleQuote", "\"\"", false),
        };

        /// <summary>
        /// Terminals inside a database item; DiEnd leaves the state. The characters ' [ ] / . : @ are
        /// written with a leading ' inside names.
        /// </summary>
        private static readonly (string Name, string Value, bool IsPattern)[] DbItemTokens = {
            ("DiPartName", @"[^'\[\]/.:@]+", true), ("DiEscChar", @"'[\s\S]", true), ("DiEnd", "]", false),
            ("DiSlash", "/", false), ("DiLink", "//", false), ("DiParent", "../", false), ("DiSelf", "./", false),
            ("DiOptions", @"\.[^'\[\]/.:@]*", true),
            ("DiFieldId", @"F\.[0-9]+\.[0-9]+", true), ("DiBandId", @"B\.[0-9]+", true),
            ("DiTableId", @"T\.[0-9]+", true), ("DiRecordId", @"R\.[0-9]+", true),
            ("DiRefRecordsPrefix", "records:", false), ("DiRecordPrefix", "record:", false),
            ("DiInfoPrefix", "info:", false), ("DiValueListPrefix", "@", false), ("DiColon", ":", false),
        };

        /// <summary>
        /// The productions, "Head : alternative | alternative"; the first is the augmented start.
        /// </summary>
        private static readonly string[] Productions = {
            "_Start : Expression EndOfStreamToken",
            "Expression : ComparingExpression",
            "ComparingExpression : ConcatenationExpression | ComparingExpression _ComparingOperator ConcatenationExpression",
            "_ComparingOperator : CompEQ | CompNE | CompLT | CompLE | CompGT | CompGE",
            "ConcatenationExpression : AddSubtractExpression | ConcatenationExpression AmpersandToken AddSubtractExpression",
            "AddSubtractExpression : MultiplyDivideExpression | AddExpression | SubtractExpression",
            "AddExpression : AddSubtractExpression PlusToken MultiplyDivideExpression",
            "SubtractExpression : AddSubtractExpression MinusToken MultiplyDivideExpression",
            "MultiplyDivideExpression : ExponentExpression | MultiplyExpression | DivideExpression",
            "MultiplyExpression : MultiplyDivideExpression AsteriskToken ExponentExpression",
            "DivideExpression : MultiplyDivideExpression SlashToken ExponentExpression",
            "ExponentExpression : UnaryExpression | ExponentExpression CaretToken UnaryExpression",
            "UnaryExpression : BlockExpression | PercentExpression | UnaryPlusExpression | UnaryMinusExpression",
            "UnaryPlusExpression : PlusToken UnaryExpression",
            "UnaryMinusExpression : MinusToken UnaryExpression",
            "PercentExpression : BlockExpression PercentToken | PercentExpression PercentToken",
            "BlockExpression : PrimaryExpression | ParenthesizedExpression",
            "ParenthesizedExpression : OpenParen Expression CloseParen",
            "PrimaryExpression : ConstValue | FunctionExpression | ArrayExpression | DbItemValue",
            "ConstValue : NumberValue | StringValue | TrueValue | FalseValue",
            "FunctionExpression : Identifier OpenParen FunctionParams CloseParen",
            "FunctionParams : | _Parameters End",
            "_Parameters : Expression | _Parameters CommaToken Expression",
            "ArrayExpression : ArrayStart ArrayEnd | ArrayStart _Elements ArrayEnd",
            "_Elements : Expression | _Elements CommaToken Expression | _Elements SemicolonToken Expression",
            "StringValue : DoubleQuote _StringParts DoubleQuote",
            "_StringParts : | _StringParts StringPart | _StringParts StrDoubleQuote",
            "DbItemValue : DiStart _DiPath DiEnd",
            "_DiPath : End | DiFieldPath | DiRefRecordsPath | DiRecordPath | DiInfoPath | DiValueListPath",
            "DiFieldPath : DiRootBand _DiItems End | _DiItem _DiItems End",
            "DiRefRecordsPath : DiRefRecordsPrefix DiRefRecordsNameOrId _DiSubPath",
            "DiRecordPath : DiRecordPrefix DiRecordNameOrId _DiSubPath",
            "_DiSubPath : _DiItems End | DiRootBand _DiItems End",
            "DiInfoPath : DiInfoPrefix DiItemName End",
            "DiValueListPath : DiValueListPrefix DiItemName End",
            "_DiItems : | _DiItems _DiItem",
            "_DiItem : DiParentBand | DiSelfBand | DiChildBand | DiField | DiLink | DiOptions",
            "DiRootBand : DiSlash End",
            "DiParentBand : DiParent",
            "DiSelfBand : DiSelf",
            "DiChildBand : DiItemName DiSlash | DiBandId DiSlash",
            "DiField : DiItemName End | DiFieldId End",
            "DiRefRecordsNameOrId : DiItemName End | DiTableId DiFieldId End",
            "DiRecordNameOrId : DiItemName DiColon DiItemName End | DiTableId DiRecordId End",
            "DiItemName : _DiNameParts End",
            "_DiNameParts : DiPartName | DiEscChar | _DiNameParts DiPartName | _DiNameParts DiEscChar",
            "End : ",
        };

        private static Grammar _grammarInstance;

        private static DataCalcLanguage _instance;

        /// <summary>
        /// One lock guards both lazy fields. The Instance constructor reads GrammarInstance while
        /// holding it, which works because a thread may re-enter a lock it already owns.
        /// </summary>
        private static object _syncLock = new object();

        /// <summary>
        /// Each call builds a new language over the one shared grammar, while Instance keeps a
        /// single one.
        /// </summary>
        public DataCalcLanguage() :
                base(GrammarInstance) {
        }

        public static DataCalcLanguage Instance {
            get {
                // The second null check inside the lock stops two threads that both saw null from
                // creating two instances.
                if ((_instance == null)) {
                    lock (_syncLock) {
                        if ((_instance == null)) {
                            _instance = new DataCalcLanguage();
                        }
                    }
                }
                return _instance;
            }
        }

        private static Grammar GrammarInstance {
            get {
                // Built once on first use, on the same pattern as Instance.
                if ((_grammarInstance == null)) {
                    lock (_syncLock) {
                        if ((_grammarInstance == null)) {
                            _grammarInstance = CreateGrammar();
                        }
                    }
                }
                return _grammarInstance;
            }
        }

        private static Grammar CreateGrammar() {
            var grammar = new Grammar { Name = "Calc Language Definition", WhitespacePattern = "[ \\t]+" };
            var ids = new Dictionary<string, int> { { "EndOfStreamToken", EndOfStreamTokenId } };

            LexerStateCollection lexerStates = grammar.LexerStates;
            LexerState defaultLexer = lexerStates.DefaultLexerState;
            defaultLexer.Symbols.Add(grammar.NewLineSymbol, false);
            defaultLexer.Symbols.Add(grammar.WhitespaceSymbol, false);
            // The order of these AddTokens calls fixes the terminal ids, and the non-terminal ids
            // continue from them.
            AddTokens(defaultLexer, DefaultTokens, ids);
            LexerState stringLiteral = lexerStates.Add("StringLiteral");
            AddTokens(stringLiteral, StringLiteralTokens, ids);
            // DoubleQuote keeps the id it got in the default state. Added here with true, it is
            // the symbol that closes a string and leaves StringLiteral.
            stringLiteral.Symbols.Add(grammar.TerminalSymbolFromName("DoubleQuote"), true);
            LexerState dbItem = lexerStates.Add("DbItem");
            AddTokens(dbItem, DbItemTokens, ids);
            // These lookups by name work only after AddTokens has registered the terminals. A
            // DoubleQuote read in the default state enters StringLiteral, and DiStart enters
            // DbItem.
            grammar.TerminalSymbolFromName("DoubleQuote").LexerStateToEnter = stringLiteral;
            grammar.TerminalSymbolFromName("DiStart").LexerStateToEnter = dbItem;

            // Non-terminals get ids after the terminals, in the order they appear as heads.
            foreach (string production in Productions) {
                string head = production.Substring(0, production.IndexOf(':')).Trim();
                // A head already in the map keeps its first id.
                if (!ids.ContainsKey(head)) {
                    // _Start gets 50 and Expression gets 51. Heads starting with "_" get an id and
                    // productions but are not registered, so they stay out of the syntax tree.
                    ids.Add(head, FirstTerminalId + ids.Count - 1);
                    if (!head.StartsWith("_")) {
                        grammar.NonTerminalSymbols.Add(head, ids[head]);
                    }
                }
            }

            // Counts alternatives, not lines. _Start is production 0, and each "|" adds one more.
            int productionIndex = 0;
            foreach (string production in Productions) {
                int colon = production.IndexOf(':');
                int headId = ids[production.Substring(0, colon).Trim()];
                foreach (string alternative in production.Substring(colon + 1).Split('|')) {
                    // An empty alternative, as in "FunctionParams : | _Parameters End" or "End :
                    // ", becomes an empty body, which derives nothing.
                    string[] body = alternative.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // A misspelt symbol name in a body throws KeyNotFoundException here, and
                    // grammar creation fails.
                    grammar.AddProduction(productionIndex++, headId, System.Array.ConvertAll(body, name => ids[name]));
                }
            }

            // The resolved start is the augmented _Start. StartSymbol is looked up among the
            // registered non-terminals, where _Start is absent, so Expression is used.
            grammar.SetStartSymbolResolvedId(ids["_Start"]);
            grammar.StartSymbol = grammar.NonTerminalSymbols["Expression"];
            return grammar;
        }

        /// <summary>
        /// Adds the terminals to the state with the next free ids; DiEnd is the exit symbol of its state.
        /// </summary>
        private static void AddTokens(LexerState state, (string Name, string Value, bool IsPattern)[] tokens, Dictionary<string, int> ids) {
            foreach (var token in tokens) {
                int id = FirstTerminalId + ids.Count - 1;
                // Terminal names must be unique across all three states, because Add throws on a
                // duplicate key.
                ids.Add(token.Name, id);
                state.Symbols.Add(token.Name, token.Value, token.IsPattern ? TerminalSymbolFlags.Noise : TerminalSymbolFlags.None, token.Name == "DiEnd", id);
            }
        }
    }
}
