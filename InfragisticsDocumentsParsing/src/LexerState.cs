using System.Collections.Generic;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The lexer states of a <see cref="Grammar"/>. The lexer starts in the default state.
	/// </summary>
	public class LexerStateCollection
	{
		private readonly Grammar _grammar;
		private readonly LexerState _defaultLexerState;
		private readonly List<LexerState> _states = new List<LexerState>();

		internal LexerStateCollection( Grammar grammar )
		{
			_grammar = grammar;
			_defaultLexerState = Add( "Default" );
		}

		/// <summary>
		/// Gets the state the lexer starts in.
		/// </summary>
		public LexerState DefaultLexerState
		{
			get { return _defaultLexerState; }
		}

		/// <summary>
		/// Adds a new lexer state of the given name.
		/// </summary>
		public LexerState Add( string name )
		{
			var state = new LexerState( name, _grammar );
			_states.Add( state );
			return state;
		}
	}

	/// <summary>
	/// A lexer state: the terminal symbols the lexer looks for while the state is current.
	/// </summary>
	public class LexerState
	{
		private readonly LexerStateTerminalSymbolCollection _symbols;
		private long[][] _lexerStateData;

		internal LexerState( string name, Grammar grammar )
		{
			Name = name;
			_symbols = new LexerStateTerminalSymbolCollection( grammar );
		}

		internal string Name { get; private set; }

		/// <summary>
		/// Gets the terminal symbols of this state; on equal match lengths the one added first wins.
		/// </summary>
		public LexerStateTerminalSymbolCollection Symbols
		{
			get { return _symbols; }
		}

		/// <summary>
		/// Stores the encoded lexer tables of the state. The lexer matches the symbols themselves, so the
		/// data is kept but not read.
		/// </summary>
		public void SetLexerStateData( long[][] data )
		{
			_lexerStateData = data;
		}

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// The terminal symbols of a <see cref="LexerState"/>, in the order they were added.
	/// </summary>
	public class LexerStateTerminalSymbolCollection
	{
		private readonly Grammar _grammar;
		private readonly List<KeyValuePair<TerminalSymbol, bool>> _entries = new List<KeyValuePair<TerminalSymbol, bool>>();

		internal LexerStateTerminalSymbolCollection( Grammar grammar )
		{
			_grammar = grammar;
		}

		/// <summary>
		/// Adds an existing symbol to this state. Matching an exit symbol returns the lexer to the state
		/// it was in before this one.
		/// </summary>
		public void Add( TerminalSymbol symbol, bool isExitSymbol )
		{
			_entries.Add( new KeyValuePair<TerminalSymbol, bool>( symbol, isExitSymbol ) );
		}

		/// <summary>
		/// Creates a terminal symbol in the grammar and adds it to this state. The value is a literal, or a
		/// regular expression when <paramref name="flags"/> has <see cref="TerminalSymbolFlags.Noise"/>.
		/// </summary>
		public TerminalSymbol Add( string name, string value, TerminalSymbolFlags flags, bool isExitSymbol, int resolvedId )
		{
			TerminalSymbol symbol = _grammar.AddTerminalSymbol( name, value, flags, resolvedId );
			Add( symbol, isExitSymbol );
			return symbol;
		}

		/// <summary>
		/// The symbols with their exit flags.
		/// </summary>
		internal List<KeyValuePair<TerminalSymbol, bool>> Entries
		{
			get { return _entries; }
		}
	}
}
