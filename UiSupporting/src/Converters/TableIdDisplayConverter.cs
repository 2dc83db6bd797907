/*
 * One-way converter that shows a table id as the table's name, read under the database access
 * lock; a null value shows an empty string.
 */
using System;
using System.Windows.Data;
using DataStructure;

namespace UiSupporting.Converters
{
	public class TableIdDisplayConverter : IValueConverter
	{
		//
		// メンバ変数群
		//
		private readonly IDatabase _db;

		//
		// コンストラクタ
		//
		public TableIdDisplayConverter(IDatabase db)
		{
			_db = db;
		}

		//
		// パブリック関数
		//
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return "";
			}

			// A non-null value must be a TableId, or the cast throws.
			TableId tableId = (TableId)value;
			using (_db.BeginAccessLock())
			{
				return _db.GetTable(tableId).Name;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException("TableIdDisplayConverter.ConvertBack");
		}
	}
}
