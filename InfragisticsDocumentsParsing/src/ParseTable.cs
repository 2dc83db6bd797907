using System.Collections.Generic;
using System.Linq;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The LALR(1) tables of a <see cref="Grammar"/>: for each parser state the action on every terminal
	/// and the state to go to after every non-terminal.
	/// </summary>
	/// <remarks>
	/// A shift/reduce conflict is resolved as a shift and a reduce/reduce conflict in favour of the
	/// production added first.
	/// </remarks>
	public class ParseTable
	{
		private readonly Dictionary<Symbol, int> _symbolIndex = new Dictionary<Symbol, int>();
		private readonly List<TerminalSymbol> _terminals;
		private readonly List<Production> _productions;

		// Per state and terminal: 0 = error, s + 1 = shift to state s, -(p + 1) = reduce by production p.
		private readonly int[][] _actions;

		// Per state and non-terminal: the state to go to, or -1.
		private readonly int[][] _gotos;

		private readonly bool[] _acceptStates;
		private readonly long[][] _encodedData;

		/// <summary>
		/// Builds the tables from the productions of the grammar.
		/// </summary>
		internal ParseTable( Grammar grammar )
		{
			_productions = grammar.Productions;
			_terminals = grammar.TerminalSymbols.OrderBy( t => t.ResolvedId ).ToList();
			for ( int i = 0; i < _terminals.Count; i++ )
				_symbolIndex.Add( _terminals[ i ], i );

			var nonTerminals = _productions.Select( p => p.Head ).Distinct().ToList();
			for ( int i = 0; i < nonTerminals.Count; i++ )
				_symbolIndex.Add( nonTerminals[ i ], _terminals.Count + i );

			int symbolCount = _terminals.Count + nonTerminals.Count;
			bool[] nullable;
			HashSet<int>[] first;
			ComputeFirstSets( symbolCount, out nullable, out first );

			// LR(0) item sets; an item is production * 64 + dot.
			var states = new List<List<int>>();
			var transitions = new List<Dictionary<int, int>>();
			var stateByKernel = new Dictionary<string, int>();
			Production start = grammar.StartProduction;
			AddState( new List<int> { start.Index * 64 }, states, transitions, stateByKernel );
			for ( int s = 0; s < states.Count; s++ )
			{
				var kernels = new Dictionary<int, List<int>>();
				foreach ( int item in states[ s ] )
				{
					Production production = _productions[ item / 64 ];
					int dot = item % 64;
					if ( dot == production.Body.Length )
						continue;

					int symbol = _symbolIndex[ production.Body[ dot ] ];
					List<int> kernel;
					if ( !kernels.TryGetValue( symbol, out kernel ) )
						kernels.Add( symbol, kernel = new List<int>() );
					kernel.Add( item + 1 );
				}

				foreach ( KeyValuePair<int, List<int>> pair in kernels )
					transitions[ s ][ pair.Key ] = AddState( pair.Value, states, transitions, stateByKernel );
			}

			// LALR(1) lookaheads, propagated to a fixed point over the LR(0) states.
			var lookaheads = new List<Dictionary<int, HashSet<int>>>();
			foreach ( List<int> state in states )
				lookaheads.Add( state.ToDictionary( item => item, item => new HashSet<int>() ) );

			bool changed = true;
			while ( changed )
			{
				changed = false;
				for ( int s = 0; s < states.Count; s++ )
				{
					foreach ( int item in states[ s ] )
					{
						Production production = _productions[ item / 64 ];
						int dot = item % 64;
						if ( dot == production.Body.Length )
							continue;

						HashSet<int> itemLookahead = lookaheads[ s ][ item ];
						int symbol = _symbolIndex[ production.Body[ dot ] ];
						changed |= Union( lookaheads[ transitions[ s ][ symbol ] ][ item + 1 ], itemLookahead );

						if ( symbol < _terminals.Count )
							continue;

						// The lookahead of B -> .γ is FIRST of what follows B, plus the item's own lookahead
						// when all of that can be empty.
						var follow = new HashSet<int>();
						bool restNullable = true;
						for ( int i = dot + 1; i < production.Body.Length && restNullable; i++ )
						{
							int next = _symbolIndex[ production.Body[ i ] ];
							follow.UnionWith( first[ next ] );
							restNullable = nullable[ next ];
						}

						if ( restNullable )
							follow.UnionWith( itemLookahead );

						foreach ( Production closureProduction in _productions )
						{
							if ( _symbolIndex[ closureProduction.Head ] == symbol )
								changed |= Union( lookaheads[ s ][ closureProduction.Index * 64 ], follow );
						}
					}
				}
			}

			_actions = new int[ states.Count ][];
			_gotos = new int[ states.Count ][];
			_acceptStates = new bool[ states.Count ];
			for ( int s = 0; s < states.Count; s++ )
			{
				_actions[ s ] = new int[ _terminals.Count ];
				_gotos[ s ] = Enumerable.Repeat( -1, nonTerminals.Count ).ToArray();
				foreach ( KeyValuePair<int, int> pair in transitions[ s ] )
				{
					if ( pair.Key < _terminals.Count )
						_actions[ s ][ pair.Key ] = pair.Value + 1;
					else
						_gotos[ s ][ pair.Key - _terminals.Count ] = pair.Value;
				}

				foreach ( int item in states[ s ] )
				{
					Production production = _productions[ item / 64 ];
					if ( item % 64 != production.Body.Length )
						continue;

					if ( production == start )
					{
						_acceptStates[ s ] = true;
						continue;
					}

					foreach ( int terminal in lookaheads[ s ][ item ] )
					{
						int existing = _actions[ s ][ terminal ];
						if ( existing == 0 || ( existing < 0 && production.Index < -existing - 1 ) )
							_actions[ s ][ terminal ] = -( production.Index + 1 );
						if ( existing != 0 )
							ConflictCount++;
					}
				}
			}
		}

		private ParseTable( long[][] encodedData )
		{
			_encodedData = encodedData;
		}

		/// <summary>
		/// Creates a parse table from the encoded data of a generated language. The tables are built from
		/// the productions of the language's grammar when the table is first used; the data is kept but
		/// not read.
		/// </summary>
		public static ParseTable Decode( long[][] data, object symbolResolver )
		{
			return new ParseTable( data );
		}

		/// <summary>
		/// The number of conflicts resolved while the table was built.
		/// </summary>
		internal int ConflictCount { get; private set; }

		/// <summary>
		/// Returns the table to parse with: this one, or the grammar's table when this one holds only
		/// encoded data.
		/// </summary>
		internal ParseTable Resolve( Grammar grammar )
		{
			return _actions != null ? this : grammar.GetParseTable();
		}

		internal int TerminalCount
		{
			get { return _terminals.Count; }
		}

		internal TerminalSymbol GetTerminal( int index )
		{
			return _terminals[ index ];
		}

		internal int GetTerminalIndex( TerminalSymbol terminal )
		{
			int index;
			return _symbolIndex.TryGetValue( terminal, out index ) ? index : -1;
		}

		/// <summary>
		/// 0 = error, s + 1 = shift to state s, -(p + 1) = reduce by production p.
		/// </summary>
		internal int GetAction( int state, int terminalIndex )
		{
			return terminalIndex < 0 ? 0 : _actions[ state ][ terminalIndex ];
		}

		internal int GetGoto( int state, NonTerminalSymbol symbol )
		{
			return _gotos[ state ][ _symbolIndex[ symbol ] - _terminals.Count ];
		}

		internal bool IsAcceptState( int state )
		{
			return _acceptStates[ state ];
		}

		internal Production GetProduction( int index )
		{
			return _productions[ index ];
		}

		private void ComputeFirstSets( int symbolCount, out bool[] nullable, out HashSet<int>[] first )
		{
			nullable = new bool[ symbolCount ];
			first = new HashSet<int>[ symbolCount ];
			for ( int i = 0; i < symbolCount; i++ )
				first[ i ] = i < _terminals.Count ? new HashSet<int> { i } : new HashSet<int>();

			bool changed = true;
			while ( changed )
			{
				changed = false;
				foreach ( Production production in _productions )
				{
					int head = _symbolIndex[ production.Head ];
					bool allNullable = true;
					foreach ( Symbol symbol in production.Body )
					{
						int index = _symbolIndex[ symbol ];
						changed |= Union( first[ head ], first[ index ] );
						if ( !nullable[ index ] )
						{
							allNullable = false;
							break;
						}
					}

					if ( allNullable && !nullable[ head ] )
						changed = nullable[ head ] = true;
				}
			}
		}

		private int AddState( List<int> kernel, List<List<int>> states, List<Dictionary<int, int>> transitions, Dictionary<string, int> stateByKernel )
		{
			kernel.Sort();
			string key = string.Join( ",", kernel );
			int state;
			if ( stateByKernel.TryGetValue( key, out state ) )
				return state;

			// The closure: for every item with the dot before B, the items B -> .γ.
			var items = new List<int>( kernel );
			var added = new HashSet<int>( kernel );
			for ( int i = 0; i < items.Count; i++ )
			{
				Production production = _productions[ items[ i ] / 64 ];
				int dot = items[ i ] % 64;
				if ( dot == production.Body.Length || !( production.Body[ dot ] is NonTerminalSymbol ) )
					continue;

				foreach ( Production closureProduction in _productions )
				{
					if ( closureProduction.Head == production.Body[ dot ] && added.Add( closureProduction.Index * 64 ) )
						items.Add( closureProduction.Index * 64 );
				}
			}

			state = states.Count;
			states.Add( items );
			transitions.Add( new Dictionary<int, int>() );
			stateByKernel.Add( key, state );
			return state;
		}

		private static bool Union( HashSet<int> target, HashSet<int> source )
		{
			int count = target.Count;
			target.UnionWith( source );
			return target.Count != count;
		}
	}
}
