/*
 * One-way converter that splits the value's text at tab characters and returns the part at the
 * index given by the converter parameter, or an empty string when that index is out of range.
 */
using System;
using System.Windows.Data;

namespace UiSupporting.Converters
{
	public class TabStringConverter : IValueConverter
	{
		//
		// インタフェース実装
		//
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string[] texts = $"{value}".Split('\t');
			int index = GetInt(parameter);
			if ((index >= 0) && (index < texts.Length))
			{
				return texts[index];
			}

			return "";
		}

		//
		// 非公開関数群
		//
		private static int GetInt(object parameter)
		{
			// An int or a truncated double is used directly and a numeric string is parsed; any
			// other string gives -1 and so an empty result, while null or other types give 0, the
			// first part.
			switch (parameter)
			{
				case int v:
					return v;
				case double v:
					return (int)v;
				case string v when int.TryParse(v, out int num):
					return num;
				case string _:
					return -1;
				default:
					return 0;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException("TabStringConverter.ConvertBack");
		}
	}
}
