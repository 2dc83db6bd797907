/*
 * A combo item whose Value is an alias of DisplayText, so setting either one changes both.
 */
namespace UiSupporting.ComboEditor {
	/// <summary>
	/// 表示文字列をそのまま値とするコンボボックスアイテムです
	/// </summary>
	public class ComboEditorTextItem {
		/// <summary>表示文字列</summary>
		public string DisplayText { get; set; }

		/// <summary>値(表示文字列と同じ)</summary>
		public string Value {
			get => DisplayText;
			set => DisplayText = value;
		}

		public ComboEditorTextItem() {
		}

		public ComboEditorTextItem(string text) {
			DisplayText = text;
		}
	}
}
