using System;
using System.Globalization;
using System.Windows.Data;

namespace UtilitiesLib.Converters {
	/// <summary>
	/// Shows a number through a formatting function; text typed back is read as a number.
	/// </summary>
	public class DoubleValueConverter : IValueConverter {
		private readonly Func<double, string> _toText;

		public DoubleValueConverter(Func<double, string> toText) {
			_toText = toText;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return value is double number ? _toText(number) : value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is string text) {
				if (string.IsNullOrWhiteSpace(text)) {
					return null;
				}
				return double.TryParse(text, NumberStyles.Any, culture ?? CultureInfo.CurrentCulture, out var number) ? (object)number : text;
			}
			return value;
		}
	}
}
