/*
 * One-way converter that shows a value list id as its name from the database, read under the
 * access lock; a null value shows an empty string.
 */
using System;
using System.Windows.Data;
using DataStructure;

namespace UiSupporting.Converters
{
	public class ValueListIdDisplayConverter : IValueConverter
	{
		//
		// プロパティ群
		//
		public IDatabase Db { get; set; }

		//
		// パブリック関数群
		//
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return "";
			}

			// Db is used without a check, so it must be set before any non-null value is
			// converted.
			using (Db.BeginAccessLock())
			{
				return Db.GetValueListName((ValueListId)value);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException("ValueListIdDisplayConverter.ConvertBack");
		}
	}
}
