/*
 * One-way converter from bool to Visibility: false collapses the element, while true, any other
 * value, and any target type other than Visibility all give Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace UiSupporting.Converters
{
	public class VisibilityConverter : IValueConverter
	{
		//
		// パブリック関数群
		//
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (targetType == typeof(Visibility))
			{
				// Equals compares boxed values, so only an actual bool matches here.
				if (true.Equals(value))
				{
					return Visibility.Visible;
				}
				if (false.Equals(value))
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}

			return Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException("VisibilityConverter.ConvertBack");
		}
	}
}
