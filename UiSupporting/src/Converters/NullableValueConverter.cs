using System;
using System.Globalization;
using System.Windows.Data;

namespace UtilitiesLib.Converters {
	/// <summary>
	/// Binds a nullable value to a control that needs a value: null shows as the empty value, and
	/// the empty value goes back as null.
	/// </summary>
	public class NullableValueConverter<T> : IValueConverter where T : struct {
		private readonly T _emptyValue;

		public NullableValueConverter(T emptyValue) {
			_emptyValue = emptyValue;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return value ?? _emptyValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value == null || Equals(value, _emptyValue)) {
				return null;
			}
			return value;
		}
	}
}
