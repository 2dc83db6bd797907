using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Infragistics.Documents.Parsing
{
	/// <summary>
	/// Holds the services of a language, one per service type.
	/// </summary>
	public class ServicesManager
	{
		private readonly LanguageBase _language;
		private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
		private bool _defaultServicesInitialized;

		/// <summary>
		/// Does not register the default services: the language has not stored this manager yet.
		/// </summary>
		internal ServicesManager( LanguageBase language )
		{
			_language = language;
		}

		/// <summary>
		/// Registers a service under the type <typeparamref name="T"/>, replacing an earlier one.
		/// </summary>
		public void RegisterService<T>( T service )
		{
			lock ( _services )
			{
				_services[ typeof( T ) ] = service;
			}
		}

		/// <summary>
		/// Lets the language register its default services, once.
		/// </summary>
		internal void EnsureDefaultServices()
		{
			lock ( _services )
			{
				if ( _defaultServicesInitialized )
					return;

				_defaultServicesInitialized = true;
			}

			_language.InitializeDefaultServices();
		}
	}

	/// <summary>
	/// A service that works out the indentation of lines.
	/// </summary>
	public interface IIndentServiceProvider
	{
	}

	/// <summary>
	/// The default indent service. This program has no text editor: a plain stand-in that is only registered.
	/// </summary>
	public class IndentProvider : IIndentServiceProvider
	{
	}

	/// <summary>
	/// Information about a syntax error, passed to <see cref="LanguageBase.OnError"/>.
	/// </summary>
	public class ParseErrorContext
	{
		internal ParseErrorContext()
		{
		}
	}

	/// <summary>
	/// Information about an ambiguity: two subtrees that parse the same text.
	/// </summary>
	public class GlobalAmbiguityContext
	{
		internal GlobalAmbiguityContext( SyntaxNode subTreeRoot1, SyntaxNode subTreeRoot2 )
		{
			SubTreeRoot1 = subTreeRoot1;
			SubTreeRoot2 = subTreeRoot2;
		}

		/// <summary>
		/// Gets the root of the first subtree.
		/// </summary>
		public SyntaxNode SubTreeRoot1 { get; private set; }

		/// <summary>
		/// Gets the root of the second subtree.
		/// </summary>
		public SyntaxNode SubTreeRoot2 { get; private set; }
	}

	/// <summary>
	/// Arguments of <see cref="CustomLanguage.GlobalAmbiguityDetected"/>.
	/// </summary>
	public class GlobalAmbiguityDetectedEventArgs : EventArgs
	{
		/// <summary>
		/// Creates the arguments for the given context.
		/// </summary>
		public GlobalAmbiguityDetectedEventArgs( GlobalAmbiguityContext context )
		{
			Context = context;
		}

		/// <summary>
		/// Gets the context of the ambiguity.
		/// </summary>
		public GlobalAmbiguityContext Context { get; private set; }
	}

	/// <summary>
	/// Debug logging and message texts of the engine.
	/// </summary>
	internal static class Utilities
	{
		private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			{ "DebugMessage_GlobalAmbiguityDetected", "Global ambiguity detected between '{0}' and '{1}'." },
		};

		internal static void LogDebuggerMessage( string category, string message )
		{
			Debug.WriteLine( message, category );
		}

		internal static string GetString( string resourceName, params object[] args )
		{
			string format;
			if ( !Strings.TryGetValue( resourceName, out format ) )
				return resourceName;

			return string.Format( format, args );
		}
	}
}

namespace Infragistics.Documents.Tagging
{
	// Editor taggers: this program has no text editor, so these are plain stand-ins that are only registered.

	/// <summary>
	/// Provides the taggers that mark diagnostics.
	/// </summary>
	public class DiagnosticTaggerProvider
	{
	}

	/// <summary>
	/// Provides the taggers that mark tokens.
	/// </summary>
	public class TokenTaggerProvider
	{
	}

	/// <summary>
	/// Provides the taggers that classify text.
	/// </summary>
	public class ClassificationTaggerProvider
	{
	}
}
