using System.Collections.Generic;
using System.Linq;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The result of parsing a document: a tree whose leaves cover every character of the text.
	/// </summary>
	public class SyntaxTree
	{
		private readonly SyntaxNode _rootNode;

		internal SyntaxTree( SyntaxNode rootNode )
		{
			_rootNode = rootNode;
		}

		/// <summary>
		/// Gets the root node: the start symbol of the grammar, with the EndOfStreamToken as its last child.
		/// </summary>
		public SyntaxNode RootNode
		{
			get { return _rootNode; }
		}

		/// <summary>
		/// Gets the diagnostics of all nodes, in text order.
		/// </summary>
		public IEnumerable<NodeDiagnostic> Diagnostics
		{
			get { return _rootNode == null ? Enumerable.Empty<NodeDiagnostic>() : _rootNode.GetDiagnostics(); }
		}
	}

	/// <summary>
	/// A token read by the lexer.
	/// </summary>
	public class Token
	{
		internal Token( TerminalSymbol terminalSymbol, int start, int length )
		{
			TerminalSymbol = terminalSymbol;
			Start = start;
			Length = length;
		}

		/// <summary>
		/// Gets the terminal symbol the token was matched as.
		/// </summary>
		public TerminalSymbol TerminalSymbol { get; private set; }

		internal int Start { get; private set; }

		internal int Length { get; set; }

		internal int End
		{
			get { return Start + Length; }
		}
	}

	/// <summary>
	/// A syntax error found while parsing.
	/// </summary>
	public class NodeDiagnostic
	{
		internal NodeDiagnostic( string message )
		{
			Message = message;
		}

		/// <summary>
		/// Gets the description of the error.
		/// </summary>
		public string Message { get; private set; }

		public override string ToString()
		{
			return Message;
		}
	}

	/// <summary>
	/// A node of a <see cref="SyntaxTree"/>: a token, or a non-terminal with its children.
	/// </summary>
	/// <remarks>
	/// A token node's leading ignored content is the whitespace, new lines and skipped text between the
	/// previous token of the tree and this one. Missing nodes (inserted by error recovery) and
	/// non-terminals without children are empty.
	/// </remarks>
	public class SyntaxNode
	{
		private readonly string _text;
		private readonly Symbol _symbol;
		private readonly List<SyntaxNode> _children;
		private readonly int _leadingStart;
		private readonly int _start;
		private readonly int _end;
		private List<NodeDiagnostic> _diagnostics;

		/// <summary>
		/// A token node, or a missing one when <paramref name="token"/> is null.
		/// </summary>
		internal SyntaxNode( string text, TerminalSymbol symbol, Token token, int leadingStart )
		{
			_text = text;
			_symbol = symbol;
			_leadingStart = leadingStart;
			_start = token != null ? token.Start : leadingStart;
			_end = token != null ? token.End : leadingStart;
			IsMissing = token == null;
			IsTokenNode = true;
		}

		/// <summary>
		/// A non-terminal node; <paramref name="position"/> places it when it has no children.
		/// </summary>
		internal SyntaxNode( string text, NonTerminalSymbol symbol, List<SyntaxNode> children, int position )
		{
			_text = text;
			_symbol = symbol;
			_children = children;
			_leadingStart = _start = _end = position;
		}

		/// <summary>
		/// Gets the terminal symbol of a token node or the non-terminal symbol of other nodes.
		/// </summary>
		public Symbol Symbol
		{
			get { return _symbol; }
		}

		/// <summary>
		/// Gets the number of children; 0 for token nodes.
		/// </summary>
		public int ChildCount
		{
			get { return _children == null ? 0 : _children.Count; }
		}

		/// <summary>
		/// Gets whether this node was inserted by error recovery and has no text.
		/// </summary>
		public bool IsMissing { get; private set; }

		/// <summary>
		/// Gets whether this node is a token.
		/// </summary>
		public bool IsTokenNode { get; private set; }

		/// <summary>
		/// Gets whether this node or a node below it has a diagnostic.
		/// </summary>
		public bool ContainsDiagnostics
		{
			get { return _diagnostics != null || ( _children != null && _children.Any( c => c.ContainsDiagnostics ) ); }
		}

		internal bool IsAnonymous
		{
			get { return _symbol is NonTerminalSymbol && ( (NonTerminalSymbol)_symbol ).IsAnonymous; }
		}

		internal List<SyntaxNode> ChildList
		{
			get { return _children; }
		}

		/// <summary>
		/// Gets the child at the given index.
		/// </summary>
		public SyntaxNode GetChild( int index )
		{
			return _children[ index ];
		}

		/// <summary>
		/// Enumerates the children, last first when <paramref name="reverse"/> is true.
		/// </summary>
		public IEnumerable<SyntaxNode> Children( bool reverse = false )
		{
			if ( _children == null )
				return Enumerable.Empty<SyntaxNode>();

			return reverse ? Enumerable.Reverse( _children ) : _children.AsEnumerable();
		}

		/// <summary>
		/// Gets the text of the node, with the whitespace before it when
		/// <paramref name="includeLeadingIgnoredContent"/> is true.
		/// </summary>
		public string GetText( bool includeLeadingIgnoredContent = false )
		{
			int start = includeLeadingIgnoredContent ? LeadingStart : Start;
			return _text.Substring( start, End - start );
		}

		public override string ToString()
		{
			return _symbol.Name + " \"" + GetText() + "\"";
		}

		internal int LeadingStart
		{
			get { return ChildCount == 0 ? _leadingStart : _children[ 0 ].LeadingStart; }
		}

		internal int Start
		{
			get
			{
				if ( ChildCount == 0 )
					return _start;

				foreach ( SyntaxNode child in _children )
				{
					if ( child.End > child.Start )
						return child.Start;
				}

				return _children[ 0 ].Start;
			}
		}

		internal int End
		{
			get { return ChildCount == 0 ? _end : _children[ _children.Count - 1 ].End; }
		}

		internal void AddDiagnostic( NodeDiagnostic diagnostic )
		{
			if ( _diagnostics == null )
				_diagnostics = new List<NodeDiagnostic>();
			_diagnostics.Add( diagnostic );
		}

		internal IEnumerable<NodeDiagnostic> GetDiagnostics()
		{
			IEnumerable<NodeDiagnostic> own = _diagnostics ?? Enumerable.Empty<NodeDiagnostic>();
			return _children == null ? own : own.Concat( _children.SelectMany( c => c.GetDiagnostics() ) );
		}
	}
}
