/*
 * Shows a failed EditingResult to the user and does nothing on success. Restriction errors open a
 * modal RestrictionMessageBox. Other failures go to a message box captioned キャンセル for a cancel or
 * エラー otherwise, unless a caption is passed.
 */
using System;
using System.Windows;
using Main.Net;
using Main.Restricting;

using DataStructure.Config;
using UiSupporting;

namespace Main {
	public static class UiGlobalExtentions {
		public static void ShowError(this UiGlobal uiGlobal, EditingResult editingResult, string caption = null, Window owner = null) {
			if (editingResult.IsSuccess) {
				return;
			}

			var restrictionError = editingResult.RestrictionError;
			if (restrictionError == null) {
				if (caption == null) {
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
			// Without an owner the box is shown unowned.
			if (owner != null) {
				box.Owner = owner;
			}
			box.ShowDialog();
		}
	}
}
