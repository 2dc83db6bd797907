/*
 * Uses a XamComboEditor to hold one HashSet value: the set becomes the only item and also the
 * selected value, and ValueSet reads it back.
 */
using System.Collections.Generic;
using Infragistics.Controls.Editors;
using ComboBoxDataItem = Infragistics.Windows.Editors.ComboBoxDataItem;

namespace UiSupporting.ComboEditor {
	/// <summary>
	/// XamComboEditorの特定の使い方を簡易化するためのクラスです
	/// </summary>
	public class ComboContainer<T> {
		#region コンストラクタ
		public ComboContainer(XamComboEditor comboEditor) {
			ComboEditor = comboEditor;
		}
		#endregion

		/// <summary>対象となるであろうXamComboEditor </summary>
		protected XamComboEditor ComboEditor { get; }
		/// <summary>編集された最新の値</summary>
		public HashSet<T> ValueSet => ComboEditor.SelectedValue as HashSet<T>;

		/// <summary>
		/// 値を登録します
		/// </summary>
		public void SetValueSet(HashSet<T> valueSet, string displayText) {
			ComboEditor.ItemsSource = new ComboBoxDataItem[] {
				new ComboBoxDataItem(valueSet, displayText),
			};
			// Selecting the same set instance that backs the item lets ValueSet return it.
			// ValueSet yields null after ClearValue, or whenever the selection is not a
			// HashSet<T>.
			ComboEditor.SelectedValue = valueSet;
		}

		/// <summary>
		/// 値を破棄します(編集できなくします)
		/// </summary>
		public void ClearValue() {
			ComboEditor.ItemsSource = null;
			ComboEditor.SelectedValue = null;
		}
	}
}
