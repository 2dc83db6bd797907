using System;
using System.Windows;
using Main.Net;
using Main.Restricting;

using DataStructure.Config;
using UiSupporting;
using Utilities;

namespace Main {
	/// <summary>
	/// Extension helpers that route UiGlobal messages, restriction notices and web-page jumps
	/// through one place.
	/// </summary>
	public static class UiGlobalExtentions {
		/// <summary>
		/// Does nothing on success; a restriction error takes precedence over the plain message and
		/// ignores the caption.
		/// </summary>
		public static void ShowError(this UiGlobal uiGlobal, EditingResult editingResult, string caption = null, Window owner = null) {
			if (editingResult.IsSuccess) {
				return;
			}

			var restrictionError = editingResult.RestrictionError;
			if (restrictionError == null) {
				if (caption == null) {
					// A cancelled result gets the cancel caption rather than the error caption,
					// unless the caller supplied one.
					caption = editingResult.IsCancel ? "キャンセル" : "エラー";
				}

				var msg = editingResult.GetMessage();
				uiGlobal.ShowMessage(msg, caption, owner: owner);

			} else {
				ShowRestrictionMessage(uiGlobal, restrictionError, owner);
			}
		}

		public static void ShowRestrictionMessage(this UiGlobal uiGlobal, RestrictionException exception, Window owner = null) {
			var box = new RestrictionMessageBox(uiGlobal, exception);
			if (owner != null) {
				box.Owner = owner;
			}
			box.ShowDialog();
		}

		public static void ShowRestrictionPro(this UiGlobal uiGlobal, string title, Window owner = null) {
			var msg = "この機能は Brirarel PRO でのみご利用出来ます。\nご利用するにはアップグレードが必要です。";
			var box = new RestrictionMessageBox(uiGlobal, msg, title);
			if (owner != null) {
				box.Owner = owner;
			}
			box.ShowDialog();
		}

		public static WebPageHelper GetWebPage(this UiGlobal uiGlobal) {
			return new WebPageHelper(uiGlobal);
		}

		public static void JumpWebPage(this UiGlobal uiGlobal, string url) {
			uiGlobal.GetWebPage().JumpWebPage(url);
		}

		public static Action GetJumpWebPageAction(this UiGlobal uiGlobal, string url) {
			return () => uiGlobal.JumpWebPage(url);
		}

		/// <summary>
		/// Usable before UiGlobal exists: with a null UiGlobal the message goes to the console and
		/// None is returned, so callers must not treat None as a user choice.
		/// </summary>
		public static MessageBoxResult ShowMessageSafe(
			this UiGlobal uiGlobal,
			string msg,
			string caption = null,
			MessageBoxButton button = MessageBoxButton.OK
		) {
			if (uiGlobal != null) {
				return uiGlobal.ShowMessage(msg, caption, button, null);
			} else {
				var tmp = string.IsNullOrEmpty(caption) ? "" : $" ({caption})";
				Console.WriteLine($"Message: {msg}{tmp}");
				return MessageBoxResult.None;
			}
		}
	}
}
