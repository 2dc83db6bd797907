using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace UiSupporting {
	/// <summary>
	/// UI-wide definitions: culture, common colours, the error-log hook.
	/// </summary>
	public static class UiDefs {
		private static Action<string, Exception> _writeErrorLogAction;
		private static bool _isLanguageSetup;

		/// <summary>Two lengths closer than this are taken as equal.</summary>
		private const double LengthTolerance = 0.1;

		public static CultureInfo CurrentUICulture { get; } = CultureInfo.GetCultureInfo("ja-JP");

		public static XmlLanguage CurrentXmlLanguage => XmlLanguage.GetLanguage(CurrentUICulture.IetfLanguageTag);

		// Kept as object so the type holds no WPF-typed field (it loads where WPF does not exist).
		private static object _emptyTextBrush;

		/// <summary>Foreground of place-holder text in empty boxes.</summary>
		public static Brush EmptyTextBrush => (Brush)(_emptyTextBrush ??= CreateFrozenBrush(Colors.Gray));

		public static Color ReadOnlyBackgroundColor => Color.FromRgb(0xF0, 0xF0, 0xF0);

		public static bool LengthEquals(double length1, double length2) {
			return Math.Abs(length1 - length2) < LengthTolerance;
		}

		public static void SetWriteErrorLogAction(Action<string, Exception> action) {
			_writeErrorLogAction = action;
		}

		public static void WriteErrorLog(string title, Exception exception = null) {
			_writeErrorLogAction?.Invoke(title, exception);
		}

		/// <summary>
		/// Sets the thread cultures and the default language of WPF elements to the UI culture.
		/// </summary>
		public static void SetupUICulture() {
			Thread.CurrentThread.CurrentCulture = CurrentUICulture;
			Thread.CurrentThread.CurrentUICulture = CurrentUICulture;
			CultureInfo.DefaultThreadCurrentCulture = CurrentUICulture;
			CultureInfo.DefaultThreadCurrentUICulture = CurrentUICulture;
			// The metadata of a dependency property can be overridden only once per type.
			if (_isLanguageSetup) return;
			_isLanguageSetup = true;
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
				new FrameworkPropertyMetadata(CurrentXmlLanguage));
		}

		private static Brush CreateFrozenBrush(Color color) {
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}
	}
}
