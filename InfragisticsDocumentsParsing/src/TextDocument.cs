using System.Text;
using Infragistics.Documents.Parsing;

namespace Infragistics.Documents
{
	/// <summary>
	/// A text parsed with a language.
	/// </summary>
	public class TextDocument
	{
		private readonly StringBuilder _text = new StringBuilder();
		private SyntaxTree _syntaxTree;

		/// <summary>
		/// Gets or sets the language the text is parsed with.
		/// </summary>
		public LanguageBase Language { get; set; }

		/// <summary>
		/// Gets the syntax tree of the last parse; the text is parsed first when it has not been.
		/// </summary>
		public SyntaxTree SyntaxTree
		{
			get
			{
				if ( _syntaxTree == null )
					Parse();
				return _syntaxTree;
			}
		}

		/// <summary>
		/// Appends text to the end of the document.
		/// </summary>
		public void Append( string text )
		{
			_text.Append( text );
			_syntaxTree = null;
		}

		/// <summary>
		/// Parses the text with <see cref="Language"/>. Without a language the tree has no root.
		/// </summary>
		public void Parse()
		{
			LanguageBase language = Language;
			if ( language == null )
			{
				_syntaxTree = new SyntaxTree( null );
				return;
			}

			if ( language.ServicesManager != null )
				language.ServicesManager.EnsureDefaultServices();

			_syntaxTree = Parser.Parse( language, _text.ToString() );
		}
	}
}
