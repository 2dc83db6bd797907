using System;
using System.Collections.Generic;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Describes a language: its lexer states, terminal and non-terminal symbols and productions.
	/// </summary>
	/// <remarks>
	/// Symbols are referred to by resolved ids. Ids 0 to 5 belong to the built-in terminals; a production
	/// head that is not a named non-terminal becomes an anonymous non-terminal, whose nodes are replaced by
	/// their children in the syntax tree.
	/// </remarks>
	public class Grammar
	{
		internal const int UnrecognizedTokenId = 0;
		internal const int NewLineTokenId = 1;
		internal const int WhitespaceTokenId = 2;
		internal const int EndOfStreamTokenId = 3;

		private readonly object _syncLock = new object();
		private readonly Dictionary<string, TerminalSymbol> _terminalsByName = new Dictionary<string, TerminalSymbol>();
		private readonly Dictionary<int, TerminalSymbol> _terminalsById = new Dictionary<int, TerminalSymbol>();
		private readonly List<int[]> _productionData = new List<int[]>();
		private readonly LexerStateCollection _lexerStates;
		private readonly NonTerminalSymbolCollection _nonTerminalSymbols = new NonTerminalSymbolCollection();
		private readonly TerminalSymbol _newLineSymbol;
		private readonly TerminalSymbol _whitespaceSymbol;
		private readonly TerminalSymbol _unrecognizedSymbol;
		private readonly TerminalSymbol _endOfStreamSymbol;
		private int _startSymbolResolvedId = -1;
		private List<Production> _productions;
		private Production _startProduction;
		private ParseTable _parseTable;

		/// <summary>
		/// Creates an empty grammar with the built-in terminals.
		/// </summary>
		public Grammar()
		{
			_unrecognizedSymbol = AddTerminalSymbol( "UnrecognizedToken", null, TerminalSymbolFlags.None, UnrecognizedTokenId );
			_newLineSymbol = AddTerminalSymbol( "NewLineToken", @"\r\n|\r|\n", TerminalSymbolFlags.Noise, NewLineTokenId );
			_newLineSymbol.IsInsignificant = true;
			_whitespaceSymbol = AddTerminalSymbol( "WhitespaceToken", @"[ \t]+", TerminalSymbolFlags.Noise, WhitespaceTokenId );
			_whitespaceSymbol.IsInsignificant = true;
			_endOfStreamSymbol = AddTerminalSymbol( "EndOfStreamToken", null, TerminalSymbolFlags.None, EndOfStreamTokenId );
			_lexerStates = new LexerStateCollection( this );
		}

		/// <summary>
		/// Gets or sets the name of the grammar.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the regular expression that <see cref="WhitespaceSymbol"/> matches.
		/// </summary>
		public string WhitespacePattern
		{
			get { return _whitespaceSymbol.Value; }
			set { _whitespaceSymbol.Value = value; }
		}

		/// <summary>
		/// Gets the lexer states; the lexer starts in <see cref="LexerStateCollection.DefaultLexerState"/>.
		/// </summary>
		public LexerStateCollection LexerStates
		{
			get { return _lexerStates; }
		}

		/// <summary>
		/// Gets the built-in new line terminal. It is not passed to the parser: it leads the next token.
		/// </summary>
		public TerminalSymbol NewLineSymbol
		{
			get { return _newLineSymbol; }
		}

		/// <summary>
		/// Gets the built-in whitespace terminal. It is not passed to the parser: it leads the next token.
		/// </summary>
		public TerminalSymbol WhitespaceSymbol
		{
			get { return _whitespaceSymbol; }
		}

		/// <summary>
		/// Gets the named non-terminal symbols.
		/// </summary>
		public NonTerminalSymbolCollection NonTerminalSymbols
		{
			get { return _nonTerminalSymbols; }
		}

		/// <summary>
		/// Gets or sets the symbol that a whole document is parsed as.
		/// </summary>
		public NonTerminalSymbol StartSymbol { get; set; }

		/// <summary>
		/// Gets or sets the parse table that a language caches for this grammar.
		/// </summary>
		public ParseTable CachedParseTable { get; set; }

		internal TerminalSymbol UnrecognizedSymbol
		{
			get { return _unrecognizedSymbol; }
		}

		internal TerminalSymbol EndOfStreamSymbol
		{
			get { return _endOfStreamSymbol; }
		}

		internal IEnumerable<TerminalSymbol> TerminalSymbols
		{
			get { return _terminalsById.Values; }
		}

		internal List<Production> Productions
		{
			get { return _productions; }
		}

		internal Production StartProduction
		{
			get { return _startProduction; }
		}

		/// <summary>
		/// Gets the terminal symbol of the given name, or null.
		/// </summary>
		public TerminalSymbol TerminalSymbolFromName( string name )
		{
			TerminalSymbol symbol;
			_terminalsByName.TryGetValue( name, out symbol );
			return symbol;
		}

		/// <summary>
		/// Sets the id of the augmented start symbol, whose production is the start symbol followed by the
		/// end of the stream.
		/// </summary>
		public void SetStartSymbolResolvedId( int resolvedId )
		{
			_startSymbolResolvedId = resolvedId;
		}

		/// <summary>
		/// Adds the production <paramref name="headResolvedId"/> → <paramref name="bodyResolvedIds"/>.
		/// </summary>
		public void AddProduction( int productionIndex, int headResolvedId, params int[] bodyResolvedIds )
		{
			var data = new int[ bodyResolvedIds.Length + 1 ];
			data[ 0 ] = headResolvedId;
			Array.Copy( bodyResolvedIds, 0, data, 1, bodyResolvedIds.Length );
			_productionData.Add( data );
		}

		internal TerminalSymbol AddTerminalSymbol( string name, string value, TerminalSymbolFlags flags, int resolvedId )
		{
			var symbol = new TerminalSymbol( name, value, flags, resolvedId );
			_terminalsByName.Add( name, symbol );
			_terminalsById.Add( resolvedId, symbol );
			return symbol;
		}

		/// <summary>
		/// Resolves the productions to symbols. Safe to call more than once and from several threads.
		/// </summary>
		internal void Compile()
		{
			lock ( _syncLock )
			{
				if ( _productions != null )
					return;

				var nonTerminals = new Dictionary<int, NonTerminalSymbol>();
				foreach ( NonTerminalSymbol symbol in _nonTerminalSymbols.Items )
					nonTerminals.Add( symbol.ResolvedId, symbol );

				foreach ( int[] data in _productionData )
				{
					if ( !nonTerminals.ContainsKey( data[ 0 ] ) )
						nonTerminals.Add( data[ 0 ], new NonTerminalSymbol( "_" + data[ 0 ], data[ 0 ], true ) );
				}

				if ( _startSymbolResolvedId < 0 || !nonTerminals.ContainsKey( _startSymbolResolvedId ) )
				{
					if ( StartSymbol == null )
						throw new InvalidOperationException( "The grammar has no start symbol." );

					// The augmented start production: the start symbol followed by the end of the stream.
					_startSymbolResolvedId = -1;
					nonTerminals.Add( -1, new NonTerminalSymbol( "_Start", -1, true ) );
					_productionData.Add( new[] { -1, StartSymbol.ResolvedId, EndOfStreamTokenId } );
				}

				var productions = new List<Production>();
				foreach ( int[] data in _productionData )
				{
					var body = new Symbol[ data.Length - 1 ];
					for ( int i = 0; i < body.Length; i++ )
					{
						TerminalSymbol terminal;
						NonTerminalSymbol nonTerminal;
						if ( _terminalsById.TryGetValue( data[ i + 1 ], out terminal ) )
							body[ i ] = terminal;
						else if ( nonTerminals.TryGetValue( data[ i + 1 ], out nonTerminal ) )
							body[ i ] = nonTerminal;
						else
							throw new InvalidOperationException( "Unknown symbol id " + data[ i + 1 ] + " in a production of " + data[ 0 ] + "." );
					}

					var production = new Production( productions.Count, nonTerminals[ data[ 0 ] ], body );
					productions.Add( production );
					if ( data[ 0 ] == _startSymbolResolvedId && _startProduction == null )
						_startProduction = production;
				}

				_productions = productions;
			}
		}

		/// <summary>
		/// Gets the LALR(1) parse table built from the productions.
		/// </summary>
		internal ParseTable GetParseTable()
		{
			lock ( _syncLock )
			{
				if ( _parseTable == null )
				{
					Compile();
					_parseTable = new ParseTable( this );
				}

				return _parseTable;
			}
		}
	}

	/// <summary>
	/// A production: a head non-terminal and the symbols it is made of.
	/// </summary>
	internal sealed class Production
	{
		internal Production( int index, NonTerminalSymbol head, Symbol[] body )
		{
			Index = index;
			Head = head;
			Body = body;
		}

		internal int Index { get; private set; }

		internal NonTerminalSymbol Head { get; private set; }

		internal Symbol[] Body { get; private set; }

		public override string ToString()
		{
			return Head.Name + " -> " + string.Join( " ", Array.ConvertAll( Body, s => s.Name ) );
		}
	}
}
