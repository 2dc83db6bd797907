using System;
using System.Windows.Controls;

namespace UiSupporting.Menu {
	/// <summary>
	/// Builds menu items and context menus from labels and actions.
	/// </summary>
	public static class MenuMaker {
		/// <summary>
		/// An enable condition that always allows the item.
		/// </summary>
		public static readonly Func<bool> Executable = () => true;

		/// <summary>
		/// A clickable item. The enable and check conditions are read when the item is made and
		/// again whenever it is shown; a null condition means enabled and unchecked.
		/// </summary>
		public static MenuItem Leaf(string header, Action action, Func<bool> isEnabled = null, Func<bool> isChecked = null) {
			var item = new MenuItem { Header = header };
			UpdateState(item, isEnabled, isChecked);
			item.Loaded += (s, e) => UpdateState(item, isEnabled, isChecked);
			if (action != null) {
				item.Click += (s, e) => action();
			}
			return item;
		}

		/// <summary>
		/// An item showing a label with its text; the caller attaches the click.
		/// </summary>
		public static MenuItem LabeledLeaf(string label, string text) {
			return new MenuItem { Header = label + ": " + text };
		}

		/// <summary>
		/// An item holding the given sub items (nulls are skipped).
		/// </summary>
		public static MenuItem Branch(string header, params object[] items) {
			var item = new MenuItem { Header = header };
			AddItems(item, items);
			return item;
		}

		/// <summary>A context menu of the items (nulls are skipped).</summary>
		public static ContextMenu ContextMenu(this MenuItem[] items) {
			return ContextMenu((object[])items);
		}

		public static ContextMenu ContextMenu(params object[] items) {
			var menu = new ContextMenu();
			AddItems(menu, items);
			return menu;
		}

		/// <summary>
		/// Adds the items in order; nulls are skipped.
		/// </summary>
		public static void AddItems(this ItemsControl menu, params object[] items) {
			if (items == null) return;
			foreach (var item in items) {
				if (item != null) {
					menu.Items.Add(item);
				}
			}
		}

		private static void UpdateState(MenuItem item, Func<bool> isEnabled, Func<bool> isChecked) {
			item.IsEnabled = isEnabled?.Invoke() ?? true;
			item.IsChecked = isChecked?.Invoke() ?? false;
		}
	}
}
