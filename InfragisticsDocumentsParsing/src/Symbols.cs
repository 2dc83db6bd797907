using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Flags that describe how the value of a <see cref="TerminalSymbol"/> is matched.
	/// </summary>
	[Flags]
	public enum TerminalSymbolFlags
	{
		/// <summary>
		/// The value is a literal text.
		/// </summary>
		None = 0,

		/// <summary>
		/// The value is a regular expression pattern.
		/// </summary>
		Noise = 1,
	}

	/// <summary>
	/// A symbol of a <see cref="Grammar"/>: a terminal (token) or a non-terminal.
	/// </summary>
	public abstract class Symbol
	{
		private readonly string _name;
		private readonly int _resolvedId;

		internal Symbol( string name, int resolvedId )
		{
			_name = name;
			_resolvedId = resolvedId;
		}

		/// <summary>
		/// Gets the name of the symbol.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// The id that productions use to refer to this symbol.
		/// </summary>
		internal int ResolvedId
		{
			get { return _resolvedId; }
		}

		/// <summary>
		/// Returns the name of the symbol.
		/// </summary>
		public override string ToString()
		{
			return _name;
		}
	}

	/// <summary>
	/// A token of the language, matched by the lexer as a literal or as a regular expression.
	/// </summary>
	public class TerminalSymbol : Symbol
	{
		private string _value;
		private readonly TerminalSymbolFlags _flags;
		private Regex _regex;

		internal TerminalSymbol( string name, string value, TerminalSymbolFlags flags, int resolvedId )
			: base( name, resolvedId )
		{
			_value = value;
			_flags = flags;
		}

		/// <summary>
		/// Gets or sets the lexer state that becomes current after this symbol is matched.
		/// </summary>
		public LexerState LexerStateToEnter { get; set; }

		/// <summary>
		/// Gets the name of the language element that the token stands for.
		/// </summary>
		public string LanguageElementName
		{
			get { return Name; }
		}

		/// <summary>
		/// True for whitespace and new lines: they lead the next token instead of reaching the parser.
		/// </summary>
		internal bool IsInsignificant { get; set; }

		/// <summary>
		/// The literal text or the pattern; changing it drops the compiled pattern.
		/// </summary>
		internal string Value
		{
			get { return _value; }
			set
			{
				_value = value;
				_regex = null;
			}
		}

		/// <summary>
		/// Returns the length of the match at the given index, or 0 when the symbol does not match there.
		/// </summary>
		internal int Match( string text, int index )
		{
			if ( string.IsNullOrEmpty( _value ) )
				return 0;

			if ( ( _flags & TerminalSymbolFlags.Noise ) == 0 )
				return index + _value.Length <= text.Length && string.CompareOrdinal( text, index, _value, 0, _value.Length ) == 0 ? _value.Length : 0;

			Regex regex = _regex;
			if ( regex == null )
				_regex = regex = new Regex( @"\G(?:" + _value + ")", RegexOptions.CultureInvariant );

			Match match = regex.Match( text, index );
			return match.Success ? match.Length : 0;
		}
	}

	/// <summary>
	/// A non-terminal symbol: the head of one or more productions. Non-terminals that the grammar does not
	/// name are anonymous: their nodes are replaced by their children in the syntax tree.
	/// </summary>
	public class NonTerminalSymbol : Symbol
	{
		private long[] _ruleData;

		internal NonTerminalSymbol( string name, int resolvedId, bool isAnonymous )
			: base( name, resolvedId )
		{
			IsAnonymous = isAnonymous;
		}

		internal bool IsAnonymous { get; private set; }

		/// <summary>
		/// Stores the encoded syntax rule of the symbol. The tree shape is built from the productions,
		/// so the data is kept but not read.
		/// </summary>
		public void SetRuleData( long[] data )
		{
			_ruleData = data;
		}
	}

	/// <summary>
	/// The named non-terminal symbols of a <see cref="Grammar"/>, in the order they were added.
	/// </summary>
	public class NonTerminalSymbolCollection
	{
		private readonly List<NonTerminalSymbol> _list = new List<NonTerminalSymbol>();
		private readonly Dictionary<string, NonTerminalSymbol> _byName = new Dictionary<string, NonTerminalSymbol>();

		internal NonTerminalSymbolCollection()
		{
		}

		/// <summary>
		/// Adds a named non-terminal with the id that productions use for it.
		/// </summary>
		public NonTerminalSymbol Add( string name, int resolvedId )
		{
			var symbol = new NonTerminalSymbol( name, resolvedId, false );
			_list.Add( symbol );
			_byName.Add( name, symbol );
			return symbol;
		}

		/// <summary>
		/// Gets the non-terminal of the given name, or null.
		/// </summary>
		public NonTerminalSymbol this[ string name ]
		{
			get
			{
				NonTerminalSymbol symbol;
				_byName.TryGetValue( name, out symbol );
				return symbol;
			}
		}

		/// <summary>
		/// Gets the non-terminal at the given position.
		/// </summary>
		public NonTerminalSymbol this[ int index ]
		{
			get { return _list[ index ]; }
		}

		internal IEnumerable<NonTerminalSymbol> Items
		{
			get { return _list; }
		}
	}
}
