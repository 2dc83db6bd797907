/*
 * Wraps an Infragistics XamComboEditor so that its only item and its selected value are one
 * HashSet<T>. SetValueSet installs the set as the single item with a display text and selects it,
 * ValueSet reads it back, and ClearValue empties both.
 */
using System.Collections.Generic;

using Infragistics.Controls.Editors;
using ComboBoxDataItem = Infragistics.Windows.Editors.ComboBoxDataItem;

namespace Main.DbHistory {
	public class ComboContainer<T> {
		protected XamComboEditor ComboEditor { get; }

		public HashSet<T> ValueSet {
			get {
				// The as-cast yields null when nothing is selected or the selection is not a
				// HashSet<T>.
				return this.ComboEditor.SelectedValue as HashSet<T>;
			}
		}

		public ComboContainer(XamComboEditor comboEditor) {
			this.ComboEditor = comboEditor;
		}

		public void SetValueSet(HashSet<T> valueSet, string displayText) {
			this.ComboEditor.ItemsSource = new[] {
				new ComboBoxDataItem(valueSet, displayText),
			};

			this.ComboEditor.SelectedValue = valueSet;
		}

		public void ClearValue() {
			this.ComboEditor.ItemsSource = null;
			this.ComboEditor.SelectedValue = null;
		}
	}
}
