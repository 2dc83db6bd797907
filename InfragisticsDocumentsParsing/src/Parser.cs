using System.Collections.Generic;
using System.Linq;
using Infragistics.Documents.Parsing.Tokenization;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The LR parser: reads the tokens of a text with the parse table of a language and builds the
	/// syntax tree.
	/// </summary>
	/// <remarks>
	/// Nodes of anonymous non-terminals are replaced by their children. On a syntax error a diagnostic is
	/// added, and the parser inserts the fewest missing tokens (up to three) that let it go on, or else
	/// skips the token, whose text then leads the next token. Either way the tree keeps every character.
	/// </remarks>
	internal sealed class Parser
	{
		private const int MaxInsertedTokens = 3;

		private readonly LanguageBase _language;
		private readonly string _text;
		private readonly ParseTable _table;
		private readonly List<int> _states = new List<int> { 0 };
		private readonly List<SyntaxNode> _nodes = new List<SyntaxNode> { null };
		private NodeDiagnostic _pendingDiagnostic;
		private int _previousEnd;

		private Parser( LanguageBase language, string text )
		{
			_language = language;
			_text = text;
			ParseTable table = language.GetParseTable() ?? language.Grammar.GetParseTable();
			_table = table.Resolve( language.Grammar );
		}

		internal static SyntaxTree Parse( LanguageBase language, string text )
		{
			return new SyntaxTree( new Parser( language, text ).Run() );
		}

		private SyntaxNode Run()
		{
			List<Token> input = Lexer.Tokenize( _language.Grammar, _text ).Where( t => !t.TerminalSymbol.IsInsignificant ).ToList();
			bool recovering = false;
			int position = 0;
			while ( true )
			{
				Token token = input[ position ];
				int terminal = _table.GetTerminalIndex( token.TerminalSymbol );
				int action = _table.GetAction( Top, terminal );
				if ( action > 0 )
				{
					Push( action - 1, CreateTokenNode( token.TerminalSymbol, token ) );
					_previousEnd = token.End;
					position++;
					recovering = false;
					if ( _table.IsAcceptState( action - 1 ) )
					{
						SyntaxNode root = _nodes[ 1 ];
						root.ChildList.Add( _nodes[ 2 ] );
						return root;
					}
					continue;
				}

				if ( action < 0 )
				{
					Reduce( _table.GetProduction( -action - 1 ) );
					continue;
				}

				if ( !recovering )
				{
					_pendingDiagnostic = new NodeDiagnostic( Describe( token ) );
					_language.OnError( new ParseErrorContext() );
					recovering = true;
				}

				List<int> insertion = FindInsertion( terminal );
				if ( insertion != null )
				{
					foreach ( int missing in insertion )
						Insert( missing );
					continue;
				}

				if ( position == input.Count - 1 )
					return CreateErrorRoot( token );

				// The skipped token stays in the text that leads the next token.
				position++;
			}
		}

		private int Top
		{
			get { return _states[ _states.Count - 1 ]; }
		}

		private void Push( int state, SyntaxNode node )
		{
			_states.Add( state );
			_nodes.Add( node );
		}

		private SyntaxNode CreateTokenNode( TerminalSymbol symbol, Token token )
		{
			var node = new SyntaxNode( _text, symbol, token, _previousEnd );
			if ( _pendingDiagnostic != null )
			{
				node.AddDiagnostic( _pendingDiagnostic );
				_pendingDiagnostic = null;
			}
			return node;
		}

		private void Reduce( Production production )
		{
			int count = production.Body.Length;
			var children = new List<SyntaxNode>();
			foreach ( SyntaxNode child in _nodes.Skip( _nodes.Count - count ) )
			{
				if ( child.IsAnonymous )
					children.AddRange( child.ChildList );
				else
					children.Add( child );
			}

			_states.RemoveRange( _states.Count - count, count );
			_nodes.RemoveRange( _nodes.Count - count, count );
			Push( _table.GetGoto( Top, production.Head ), new SyntaxNode( _text, production.Head, children, _previousEnd ) );
		}

		/// <summary>
		/// Reduces as the missing terminal requires, then shifts it as a missing node.
		/// </summary>
		private void Insert( int terminal )
		{
			int action;
			while ( ( action = _table.GetAction( Top, terminal ) ) < 0 )
				Reduce( _table.GetProduction( -action - 1 ) );

			Push( action - 1, CreateTokenNode( _table.GetTerminal( terminal ), null ) );
		}

		/// <summary>
		/// Finds the shortest sequence of terminals after which <paramref name="lookahead"/> can be shifted.
		/// </summary>
		private List<int> FindInsertion( int lookahead )
		{
			var queue = new Queue<KeyValuePair<List<int>, List<int>>>();
			queue.Enqueue( new KeyValuePair<List<int>, List<int>>( _states, new List<int>() ) );
			while ( queue.Count > 0 )
			{
				KeyValuePair<List<int>, List<int>> entry = queue.Dequeue();
				for ( int terminal = 0; terminal < _table.TerminalCount; terminal++ )
				{
					TerminalSymbol symbol = _table.GetTerminal( terminal );
					if ( symbol.ResolvedId == Grammar.EndOfStreamTokenId || symbol.ResolvedId == Grammar.UnrecognizedTokenId )
						continue;

					List<int> states = Feed( entry.Key, terminal );
					if ( states == null )
						continue;

					var sequence = new List<int>( entry.Value ) { terminal };
					if ( Feed( states, lookahead ) != null )
						return sequence;

					if ( sequence.Count < MaxInsertedTokens )
						queue.Enqueue( new KeyValuePair<List<int>, List<int>>( states, sequence ) );
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the state stack after the terminal is shifted, or null when it is a syntax error there.
		/// </summary>
		private List<int> Feed( List<int> states, int terminal )
		{
			var result = new List<int>( states );
			while ( true )
			{
				int action = _table.GetAction( result[ result.Count - 1 ], terminal );
				if ( action == 0 )
					return null;

				if ( action > 0 )
				{
					result.Add( action - 1 );
					return result;
				}

				Production production = _table.GetProduction( -action - 1 );
				result.RemoveRange( result.Count - production.Body.Length, production.Body.Length );
				result.Add( _table.GetGoto( result[ result.Count - 1 ], production.Head ) );
			}
		}

		/// <summary>
		/// When the end of the text cannot be reached, the start symbol takes all nodes parsed so far.
		/// </summary>
		private SyntaxNode CreateErrorRoot( Token endOfStream )
		{
			var children = new List<SyntaxNode>();
			foreach ( SyntaxNode node in _nodes.Skip( 1 ) )
			{
				if ( node.IsAnonymous )
					children.AddRange( node.ChildList );
				else
					children.Add( node );
			}

			children.Add( CreateTokenNode( endOfStream.TerminalSymbol, endOfStream ) );
			var startSymbol = (NonTerminalSymbol)_language.Grammar.StartProduction.Body[ 0 ];
			return new SyntaxNode( _text, startSymbol, children, _previousEnd );
		}

		private string Describe( Token token )
		{
			var expected = new List<string>();
			for ( int terminal = 0; terminal < _table.TerminalCount; terminal++ )
			{
				if ( _table.GetAction( Top, terminal ) != 0 )
				{
					TerminalSymbol symbol = _table.GetTerminal( terminal );
					expected.Add( _language.GetErrorAlias( symbol ) ?? symbol.Name );
				}
			}

			string found = token.Length == 0
				? "end of text"
				: "'" + _text.Substring( token.Start, token.Length ) + "' (" + ( _language.GetErrorAlias( token.TerminalSymbol ) ?? token.TerminalSymbol.Name ) + ")";
			return "Syntax error at " + token.Start + ": unexpected " + found + "; expected " + string.Join( ", ", expected ) + ".";
		}
	}
}
