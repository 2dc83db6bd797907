/*
 * Passes a newly created context menu and the kind of action that opened it to event handlers;
 * Cell is the only kind defined.
 */
using System;
using System.Windows.Controls;

namespace UiSupporting.DataGrid {
	/// <summary>ContextMenuがつくられた場合のEventArgs</summary>
	public class ContextMenuCreatedEventArgs : EventArgs {
		/// <summary>アクションのタイプ</summary>
		public enum ActionType {
			/// <summary>セルでのアクション</summary>
			Cell,
		}
		/// <summary>ContextMenu</summary>
		public ContextMenu ContextMenu { get; }
		/// <summary>アクションのタイプ</summary>
		public ActionType Type { get; }

		public ContextMenuCreatedEventArgs(ContextMenu contextMenu, ActionType type) {
			ContextMenu = contextMenu;
			Type = type;
		}
	}
}
