using System.Windows.Controls;

namespace UiSupporting {
	public static partial class TextBoxExtensions {
		/// <summary>
		/// The number in the text box; when there is none, tells the user which value (name) is
		/// wrong, puts the focus back in the box and gives null.
		/// </summary>
		public static double? GetDoubleValue(this TextBox textBox, UiGlobal uiGlobal, string name) {
			var value = textBox.GetDoubleValue();
			if (!double.IsNaN(value)) {
				return value;
			}
			uiGlobal.ShowMessage(name + "には数値を入力して下さい。", name);
			textBox.Focus();
			textBox.SelectAll();
			return null;
		}
	}
}
