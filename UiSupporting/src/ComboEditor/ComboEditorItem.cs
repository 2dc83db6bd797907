using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using Infragistics.Windows.Editors;

namespace UiSupporting.ComboEditor {
	/// <summary>
	/// コンボボックスアイテム（値と表示文字列）
	/// </summary>
	public class ComboEditorItem<T> {
		/// <summary>値</summary>
		public T Value { get; }

		/// <summary>表示文字列</summary>
		public string DisplayText { get; set; }

		public ComboEditorItem(T value, string caption = null) {
			Value = value;
			DisplayText = caption;
		}

		public override string ToString() {
			return DisplayText;
		}

		/// <summary>
		/// One item per value of the enum T (or per given value), shown by its NameAttribute
		/// name, else by its identifier.
		/// </summary>
		public static ComboEditorItem<T>[] GetEnumItems(IEnumerable<T> values = null) {
			IEnumerable<T> targets = values ?? Enum.GetValues(typeof(T)).Cast<T>().Distinct();
			return targets.Select(value => new ComboEditorItem<T>(value, GetEnumName(value))).ToArray();
		}

		private static string GetEnumName(T value) {
			return (value as Enum)?.GetName() ?? value.ToString();
		}

		/// <summary>
		/// The item of the combo editor's items whose value equals value, or null.
		/// </summary>
		public static object FindItem(XamComboEditor comboEditor, object value) {
			return FindItem(comboEditor.Items, value);
		}

		public static object FindItem(Infragistics.Controls.Editors.XamComboEditor comboEditor, object value) {
			return FindItem(comboEditor.ItemsSource, value);
		}

		private static object FindItem(IEnumerable items, object value) {
			if (value == null || items == null) {
				return null;
			}
			return items.Cast<object>()
				.FirstOrDefault(item => item is ComboEditorItem<T> comboItem && Equals(comboItem.Value, value));
		}
	}
}
