/*
 * Holds one nullable number for a filter combo list and maps it to and from display text;
 * unreadable text is kept and shown as is, marking the item as an error.
 */
using UtilitiesLib.Collections;

namespace Main.Parts.Filter.ComboItems {
	public class ComboItemDouble : IComboItem<double?> {
		public const string EmptyDisplay = "(空白)";

		private double? _value;
		private string _errorDisplay = null;
		public bool IsError { get { return _errorDisplay != null; } }

		public double? Value {
			get { return _value; }
			set {
				// Any assigned value, null included, clears the kept error text.
				_value = value;
				_errorDisplay = null;
			}
		}
		public string DisplayText {
			get {
				if (IsError)
					return _errorDisplay;
				return _value == null ? EmptyDisplay : _value.ToString();
			}
			set {
				if (value == EmptyDisplay) {
					Value = null;
				} else if (DataStructure.Util.DataUtility.Convert(value, out double result)) {
					Value = result;
				} else {
					_errorDisplay = value; // エラー扱い
				}
			}
		}
	}
}
