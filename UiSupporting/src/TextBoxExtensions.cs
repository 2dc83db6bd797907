using System.Globalization;
using System.Windows.Controls;
using UtilitiesLib.Basic;

namespace UiSupporting {
	/// <summary>
	/// Numbers typed into text boxes (full-width digits allowed).
	/// </summary>
	public static partial class TextBoxExtensions {
		/// <summary>The number in the text box; NaN when it is empty or no number.</summary>
		public static double GetDoubleValue(this TextBox textBox) {
			var text = (textBox.Text ?? "").ToHankaku().Trim();
			return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var value) ? value : double.NaN;
		}
	}
}
