using System;
using System.Globalization;
using System.Windows.Data;

namespace UtilitiesLib.Converters {
	/// <summary>
	/// Shows a text through a display function (e.g. a formatted telephone number); the text goes
	/// back as typed.
	/// </summary>
	public class StringValueConverter : IValueConverter {
		private readonly Func<string, string> _toDisplayText;

		public StringValueConverter(Func<string, string> toDisplayText) {
			_toDisplayText = toDisplayText;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return value is string text ? _toDisplayText(text) : value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			return value;
		}
	}
}
