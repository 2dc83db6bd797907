using System;

namespace UtilitiesLib.Log {
	/// <summary>
	/// どこからでも呼べるエラーログ。実際の書き込み先はアプリがSetErrorLogActionで渡す。
	/// 渡されるまではTraceに出力する。
	/// </summary>
	public static class StaticLog {
		private static readonly Logger Log = Logger.Get(nameof(StaticLog));
		private static Action<string, Exception?>? _errorLogAction;

		public static void SetErrorLogAction(Action<string, Exception?> action) {
			_errorLogAction = action;
		}

		public static void Error(string title, Exception? exception) {
			// The delegate is read once, so the null check and the call use the same delegate even
			// if SetErrorLogAction runs in between.
			var action = _errorLogAction;
			if (action != null) {
				action(title, exception);
			} else {
				Log.WriteLine("ERROR {0}: {1}", title, exception);
			}
		}

		/// <summary>予期しない例外を、発生した処理名とともにエラーログに残す</summary>
		public static void UnexpectedException(Exception exception, string? operation = null) {
			// An exception that is already an UnexpectedException is passed on as is; its own
			// Operation is kept and the argument only changes the title.
			var wrapped = exception as UtilitiesLib.UnexpectedException ?? new UtilitiesLib.UnexpectedException(exception.Message, exception, operation, null);
			Error("予期しないエラー" + (operation == null ? "" : " (" + operation + ")"), wrapped);
		}
	}
}
