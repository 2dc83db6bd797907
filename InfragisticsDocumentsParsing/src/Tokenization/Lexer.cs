using System.Collections.Generic;

namespace Infragistics.Documents.Parsing.Tokenization
{
	/// <summary>
	/// Splits a text into tokens with the lexer states of a <see cref="Grammar"/>.
	/// </summary>
	/// <remarks>
	/// In the current state the longest match wins, and on equal lengths the symbol added to the state
	/// first. Matching an exit symbol returns to the previous state; otherwise a symbol with a
	/// <see cref="TerminalSymbol.LexerStateToEnter"/> makes that state current. Text that no symbol
	/// matches becomes an UnrecognizedToken. The last token is the empty EndOfStreamToken.
	/// </remarks>
	internal static class Lexer
	{
		internal static List<Token> Tokenize( Grammar grammar, string text )
		{
			var tokens = new List<Token>();
			var states = new Stack<LexerState>();
			states.Push( grammar.LexerStates.DefaultLexerState );

			int index = 0;
			while ( index < text.Length )
			{
				KeyValuePair<TerminalSymbol, bool> best = default( KeyValuePair<TerminalSymbol, bool> );
				int bestLength = 0;
				foreach ( KeyValuePair<TerminalSymbol, bool> entry in states.Peek().Symbols.Entries )
				{
					int length = entry.Key.Match( text, index );
					if ( length > bestLength )
					{
						best = entry;
						bestLength = length;
					}
				}

				if ( bestLength == 0 )
				{
					// Adjacent unrecognized characters make one token.
					Token last = tokens.Count > 0 ? tokens[ tokens.Count - 1 ] : null;
					if ( last != null && last.TerminalSymbol == grammar.UnrecognizedSymbol && last.End == index )
						last.Length++;
					else
						tokens.Add( new Token( grammar.UnrecognizedSymbol, index, 1 ) );
					index++;
					continue;
				}

				tokens.Add( new Token( best.Key, index, bestLength ) );
				index += bestLength;

				if ( best.Value )
				{
					if ( states.Count > 1 )
						states.Pop();
				}
				else if ( best.Key.LexerStateToEnter != null )
				{
					states.Push( best.Key.LexerStateToEnter );
				}
			}

			tokens.Add( new Token( grammar.EndOfStreamSymbol, text.Length, 0 ) );
			return tokens;
		}
	}
}
