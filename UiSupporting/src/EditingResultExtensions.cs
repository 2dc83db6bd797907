using System.Windows;

namespace UiSupporting {
	/// <summary>
	/// Messages of an EditingResult that need the UiGlobal (names of the users holding a lock).
	/// </summary>
	public static class EditingResultExtensions {
		/// <summary>The error message, naming the users who hold the lock when it was refused.</summary>
		public static string GetMessage(this EditingResult editingResult, UiGlobal uiGlobal) {
			return uiGlobal.GetErrorMessage(editingResult);
		}

		/// <summary>Shows the error (or customMessage) in a message box; nothing on success.</summary>
		public static void ShowDialog(this EditingResult editingResult, UiGlobal uiGlobal, string caption = null, Window owner = null, string customMessage = null) {
			uiGlobal.ShowError(editingResult, caption, owner, customMessage);
		}
	}
}
