using System;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// The base class for all languages.
	/// </summary>
	/// <remarks>
	/// <p class="body">
	/// You should inherit from this class when you are creating a new language. Your language’s grammar is passed
	/// into the constructor and stored by this class. This class also provides several methods you can override
	/// to receive notification about events that occur during parsing.
	/// </p>
	/// </remarks>
	public abstract class LanguageBase
	{
		private readonly Grammar _grammar;

		/// <summary>
		/// Stays null when the language is constructed for internal use; only the protected
		/// constructor always sets it.
		/// </summary>
		private readonly ServicesManager _servicesManager;

		/// <summary>
		/// Creates a new instance of a Language object, using the specified Grammar object.
		/// </summary>
		/// <param name="grammar">The Grammar object to use when doing parsing work.</param>
		/// <exception cref="ArgumentNullException"><paramref name="grammar"/> is null (Nothing in
		/// Visual Basic).</exception>
		protected LanguageBase( Grammar grammar )
			: this( grammar, false )
		{
		}


		/// <summary>
		/// Internal instances pass true to skip compiling the grammar and creating the services
		/// manager, so for them ServicesManager stays null.
		/// </summary>
		internal LanguageBase( Grammar grammar, bool isForInternalUse )
		{
			if ( grammar == null )
			{
				throw new ArgumentNullException( "grammar" );
			}

			_grammar = grammar;

			if ( !isForInternalUse )
			{
				// The grammar is compiled here, before the services manager is created with this
				// language, so the manager never sees an uncompiled grammar.
				_grammar.Compile();

				_servicesManager = new ServicesManager( this );
			}
		}


		#region Object Overrides

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current language.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents the current language.</returns>
		public override string ToString()
		{
			// Falls back to the type's default string when the grammar's name is null or empty.
			if ( _grammar == null || string.IsNullOrEmpty( _grammar.Name ) )
				return base.ToString();

			return _grammar.Name;
		}

		#endregion //Object Overrides

		#region Properties

		/// <summary>
		/// Gets the <see cref="Grammar"/> object that the Language uses to parse statements.
		/// </summary>
		/// <value>The <see cref="Grammar"/> object that this Language uses to parse statements. This property
		/// never returns null (Nothing in Visual Basic).</value>
		public Grammar Grammar
		{
			get { return _grammar; }
		}

		/// <summary>
		/// Gets the <see cref="ServicesManager"/> instance associated with this Language.
		/// </summary>
		public ServicesManager ServicesManager
		{
			get { return _servicesManager; }
		}

		#endregion //Properties

		#region Virtual methods

		/// <summary>
		/// Retrieves a series of transition tables for parsing statements.
		/// </summary>
		/// <returns>A series of transition tables that will be used for parsing statements.</returns>
		/// <remarks>
		/// <p class="body">
		/// You will not need to implement this method unless you want to completely replace how
		/// parse tables are calculated. By default the parse table of the <see cref="Grammar"/> is returned.
		/// </p>
		/// <p class="note">
		/// <span class="label">Note:</span> There is no guarantee that this method will be called by any specific
		/// thread.
		/// </p>
		/// </remarks>
		[EditorBrowsable( EditorBrowsableState.Advanced )]
		[Browsable( false )]
		protected internal virtual ParseTable GetParseTable()
		{
			// Returns the grammar's own table. An override replaces how parse tables are produced,
			// and it may be called on any thread.
			return _grammar.GetParseTable();
		}


		/// <summary>
		/// Retrieves the error message alias for a non-terminal.
		/// </summary>
		/// <param name="symbol">The <see cref="Infragistics.Documents.Parsing.Symbol"/> that represents the non-terminal.</param>
		/// <returns>The alias for the non-terminal, or null (Nothing in Visual Basic) if there is no alias.</returns>
		/// <remarks>
		/// <p class="body">
		/// If you have languages with a grammatical construct whose syntactic form may be non-intuitive, you may be able
		/// to provide a better parsing experience in your application by exposing that non-terminal as an error message alias. Error messages
		/// are then generated that refer to this alias instead of the symbol’s name.
		/// </p>
		/// <p class="body">
		/// <b>Example</b>
		/// </p>
		/// <p class="body">
		/// C# language grammar
		/// </p>
		/// <code>
		/// qualified-identifier
		/// </code>
		/// <p class="body">
		/// Application specific alias
		/// </p>
		/// <code>
		///	qualified-name
		/// </code>
		/// <p class="body">
		/// <b>Example</b>
		/// </p>
		/// <p class="body">
		/// Our Language of statements and expressions grammar
		/// </p>
		/// <code>
		/// statement-list
		/// </code>
		/// <p class="body">
		/// Statements and expression language context specific alias
		/// </p>
		/// <code>
		///	memo
		/// </code>
		/// </remarks>
		protected internal virtual string GetErrorAlias( Symbol symbol )
		{
			// A null result means there is no alias, so error messages use the symbol's own name.
			return null;
		}


		/// <summary>
		/// Initializes the language defined services.
		/// </summary>
		protected internal virtual void InitializeDefaultServices()
		{
			// This uses the ServicesManager property, so calling it on an internal-use instance
			// throws a NullReferenceException. An override that skips the base call registers none
			// of these four default services.
			ServicesManager.RegisterService<IIndentServiceProvider>( new IndentProvider() );
			ServicesManager.RegisterService<Tagging.DiagnosticTaggerProvider>( new Infragistics.Documents.Tagging.DiagnosticTaggerProvider() );
			ServicesManager.RegisterService<Tagging.TokenTaggerProvider>( new Infragistics.Documents.Tagging.TokenTaggerProvider() );
			ServicesManager.RegisterService<Tagging.ClassificationTaggerProvider>( new Infragistics.Documents.Tagging.ClassificationTaggerProvider() );		
		}


		/// <summary>
		/// Called when a parse error is encountered by the parser.
		/// </summary>
		/// <param name="context">A <see cref="ParseErrorContext"/> object representing additional parse state information.</param>
		protected internal virtual void OnError( ParseErrorContext context )
		{
		}


		/// <summary>
		/// When overridden in a derived class, notifies the Language object when a Global Ambiguity is detected.
		/// </summary>
		/// <param name="context">
		/// A <see cref="GlobalAmbiguityContext"/> object that provides context-specific information pertinent to
		/// the detection of an ambiguity.
		/// </param>
		protected internal virtual void OnGlobalAmbiguityDetected( GlobalAmbiguityContext context )
		{
			// This only logs the two subtree root symbol names. It reads context.SubTreeRoot1 and
			// SubTreeRoot2 without null checks, so a null context or root throws here.
			Utilities.LogDebuggerMessage( "GlobalAmbiguity",
				Utilities.GetString( "DebugMessage_GlobalAmbiguityDetected", context.SubTreeRoot1.Symbol.Name, context.SubTreeRoot2.Symbol.Name ) );
		}

		#endregion //Virtual methods
	}
}
