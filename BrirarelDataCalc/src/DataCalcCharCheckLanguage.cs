namespace Brirarel.DataCalc {
    using Infragistics.Documents.Parsing;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;




    [GeneratedCode("Infragistics.Documents.Parsing.LanguageGenerator", "14.2.20142.2081")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="Generated code")]
    public sealed class DataCalcCharCheckLanguage : LanguageBase {
        
        private static Grammar _grammarInstance;
        
        private static DataCalcCharCheckLanguage _instance;
        
        private static object _syncLock = new object();
        
        public DataCalcCharCheckLanguage() : 
                base(GrammarInstance) {
        }
        
        public static DataCalcCharCheckLanguage Instance {
            get {
                if ((_instance == null)) {
                    lock (_syncLock) {
                        if ((_instance == null)) {
                            _instance = new DataCalcCharCheckLanguage();
                        }
                    }
                }
                return _instance;
            }
        }
        
        private static Grammar GrammarInstance {
            get {
                if ((_grammarInstance == null)) {
                    lock (_syncLock) {
                        if ((_grammarInstance == null)) {
                            Grammar localgrammar = new Grammar();
                            InitializeGrammarProperties(localgrammar);
                            CreateLexerStates(localgrammar);
                            CreateNonTerminalSymbols(localgrammar);
                            CreateProductions(localgrammar);
                            CreateSyntaxRules(localgrammar);
                            localgrammar.StartSymbol = localgrammar.NonTerminalSymbols["CharacterCheckData"];
                            _grammarInstance = localgrammar;
                        }
                    }
                }
                return _grammarInstance;
            }
        }
        
        private static void CreateLexerStates(Grammar grammar) {
            LexerStateCollection lexerStates = grammar.LexerStates;
            LexerState defaultLexer = lexerStates.DefaultLexerState;
            defaultLexer.Symbols.Add(grammar.NewLineSymbol, false);
            defaultLexer.Symbols.Add(grammar.WhitespaceSymbol, false);
            defaultLexer.Symbols.Add("DoubleQuote", "\"", TerminalSymbolFlags.None, false, 8);
            defaultLexer.Symbols.Add("DiStart", "[", TerminalSymbolFlags.None, false, 12);
            defaultLexer.Symbols.Add("NotQuotedString", "[^\"\\[]+", TerminalSymbolFlags.Noise, false, 13);
            long[][] defaultLexerStateData = new long[3][];
            defaultLexerStateData[0] = new long[5] {1008819510855076096, 34085028241152, 36284068268288, 2522052075211196416, 72056496069827072};
            defaultLexerStateData[1] = new long[1];
            defaultLexerStateData[2] = new long[22] {504403158266019840, 2814762652598279, 9007220730429444, 9570153505292291, 1407404954288134, 72339073309606149, 1133871433472, 432348884237287424, 290271086968833, 4398047363328, 504404257810743296, 145522580141441025, 288233674686597127, 137439543298, 432348884237287681, 290271086968833, 289171558236416, 72902036148191242, 576461881879888896, 564049465049089, 2252899325314048, 3378799232156672};
            defaultLexer.SetLexerStateData(defaultLexerStateData);
            LexerState StringLiteral = lexerStates.Add("StringLiteral");
            StringLiteral.Symbols.Add("StringPart", "[^\"]+", TerminalSymbolFlags.Noise, false, 6);
            StringLiteral.Symbols.Add("StrDoubleQuote", "\"\"", TerminalSymbolFlags.None, false, 7);
            StringLiteral.Symbols.Add(grammar.TerminalSymbolFromName("DoubleQuote"), true);
            long[][] StringLiteralLexerStateData = new long[3][];
            StringLiteralLexerStateData[0] = new long[2] {2522052075211194880, 16776960};
            StringLiteralLexerStateData[1] = new long[1];
            StringLiteralLexerStateData[2] = new long[8] {504403158265823232, 562962840551425, 4311744768, 72057602711748608, 1689949371957504, 72057594037928960, 2252899325575202, 1971424348603392};
            StringLiteral.SetLexerStateData(StringLiteralLexerStateData);
            LexerState DbItem = lexerStates.Add("DbItem");
            DbItem.Symbols.Add("DiPartName", "[^\'\\[\\]]+", TerminalSymbolFlags.Noise, false, 9);
            DbItem.Symbols.Add("DiEscChar", "\'.", TerminalSymbolFlags.Noise, false, 10);
            DbItem.Symbols.Add("DiEnd", "]", TerminalSymbolFlags.None, true, 11);
            long[][] DbItemLexerStateData = new long[3][];
            DbItemLexerStateData[0] = new long[3] {792643430021858560, 2882345542975749888, 72056496103381504};
            DbItemLexerStateData[1] = new long[1];
            DbItemLexerStateData[2] = new long[12] {504403158265888768, 25895710744838147, 844446411063297, 73183498290069762, 282574488338432, 216273937200775169, 67305984, 17179871489, 1125899940724736, 1125899906843649, 1125900074680320, 184614912};
            DbItem.SetLexerStateData(DbItemLexerStateData);
            grammar.TerminalSymbolFromName("DoubleQuote").LexerStateToEnter = StringLiteral;
            grammar.TerminalSymbolFromName("DiStart").LexerStateToEnter = DbItem;
        }
        
        private static void CreateNonTerminalSymbols(Grammar grammar) {
            NonTerminalSymbolCollection nonTSyms = grammar.NonTerminalSymbols;
            nonTSyms.Add("CharacterCheckData", 14);
            nonTSyms.Add("StringValue", 16);
            nonTSyms.Add("DbItemValue", 18);
        }
        
        private static void CreateProductions(Grammar grammar) {
            grammar.AddProduction(0, 14, 15);
            grammar.AddProduction(1, 15);
            grammar.AddProduction(2, 15, 15, 13);
            grammar.AddProduction(3, 15, 15, 16);
            grammar.AddProduction(4, 15, 15, 18);
            grammar.AddProduction(5, 16, 8, 17, 8);
            grammar.AddProduction(6, 17);
            grammar.AddProduction(7, 17, 17, 6);
            grammar.AddProduction(8, 17, 17, 7);
            grammar.AddProduction(9, 18, 12, 19, 11);
            grammar.AddProduction(10, 19);
            grammar.AddProduction(11, 19, 19, 9);
            grammar.AddProduction(12, 19, 19, 10);
            grammar.AddProduction(13, 20, 14, 3);
        }
        
        private static void CreateSyntaxRules(Grammar grammar) {
            NonTerminalSymbolCollection nonTSyms = grammar.NonTerminalSymbols;
            #pragma warning disable 0675, 0169, 0414, 1591
            long[] CharacterCheckDataRule = new long[2] {1153765985422149376, -4293786880};
            nonTSyms[0].SetRuleData(CharacterCheckDataRule);
            long[] StringValueRule = new long[3] {217306378736436480, 577585552816275462, -256};
            nonTSyms[1].SetRuleData(StringValueRule);
            long[] DbItemValueRule = new long[3] {217306378803545344, 793758334980390921, -256};
            nonTSyms[2].SetRuleData(DbItemValueRule);
            #pragma warning restore 0675, 0169, 0414, 1591
        }
        
        protected override ParseTable GetParseTable() {
            ParseTable cachedParseTable = base.Grammar.CachedParseTable;
            if ((cachedParseTable == null)) {
                lock (_syncLock) {
                    cachedParseTable = base.Grammar.CachedParseTable;
                    if ((cachedParseTable == null)) {
                        cachedParseTable = this.GetParseTableHelper();
                        base.Grammar.CachedParseTable = cachedParseTable;
                    }
                }
            }
            return cachedParseTable;
        }
        
        private ParseTable GetParseTableHelper() {
            long[][] data = new long[17][];
            data[0] = new long[5] {288231505728110592, 936761916766814976, 144959673135596288, 4328525568, -16777203};
            data[1] = new long[2] {72620556876448512, -280375246979072};
            data[2] = new long[6] {433190002042603008, 3377734130599936, 1410673636541443, 144134979402792976, 144396663052566532, 72061996379603200};
            data[3] = new long[2] {72620556877104640, -279275735351296};
            data[4] = new long[3] {844442110134016, 72620599826710536, -279275919900672};
            data[5] = new long[3] {844442110199552, 72620599826710536, -279275903123456};
            data[6] = new long[4] {1688862745560832, 1224989007134851079, 1407374883619328, -255};
            data[7] = new long[3] {844442110265088, 72620599826710536, -279275886346240};
            data[8] = new long[4] {2533287675954944, 1369105294722531338, 2533274790461952, -255};
            data[9] = new long[4] {937593173193786112, 2251847108658944, 72065290619323138, -279275869503480};
            data[10] = new long[4] {1153765968192668416, 3096284923693568, 72069688665834242, -279275802394612};
            data[11] = new long[3] {844442110330624, 72620599826710536, -278176357941248};
            data[12] = new long[3] {1688862745626368, 1108102086663, -4261411072};
            data[13] = new long[3] {1688862745691904, 1108102086663, -4261410816};
            data[14] = new long[3] {844442110592768, 72620599826710536, -278176290832384};
            data[15] = new long[3] {2533287676020480, 1108102283274, -4261410048};
            data[16] = new long[3] {2533287676086016, 1108102283274, -4261409792};
            return ParseTable.Decode(data, null);
        }
        
        private static void InitializeGrammarProperties(Grammar grammar) {
            grammar.Name = "Calc Language Definition";
            grammar.WhitespacePattern = "[ \\t]+";
            grammar.SetStartSymbolResolvedId(20);
        }

        public static class SymbolNames {
                        
            public const string CharacterCheckData = "CharacterCheckData";
            
            public const string DbItemValue = "DbItemValue";
            
            public const string DiEnd = "DiEnd";
            
            public const string DiEscChar = "DiEscChar";
            
            public const string DiPartName = "DiPartName";
            
            public const string DiStart = "DiStart";
            
            public const string DoubleQuote = "DoubleQuote";
            
            public const string EndOfStreamToken = "EndOfStreamToken";
            
            public const string NewLineToken = "NewLineToken";
            
            public const string NotQuotedString = "NotQuotedString";
            
            public const string StrDoubleQuote = "StrDoubleQuote";
            
            public const string StringPart = "StringPart";
            
            public const string StringValue = "StringValue";
            
            public const string UnrecognizedToken = "UnrecognizedToken";
            
            public const string WhitespaceToken = "WhitespaceToken";
        }
    }
}
