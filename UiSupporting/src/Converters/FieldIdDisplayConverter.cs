/*
 * One-way WPF converter that shows a field id as its field name, finding the table by applying the
 * supplied function to the converter parameter.
 */
using System;
using System.Windows.Data;
using DataStructure;

namespace UiSupporting.Converters
{
	public class FieldIdDisplayConverter : IValueConverter
	{
		//
		// メンバ変数群
		//
		private readonly IDatabase _db;
		private readonly Func<object, TableId> _getTableIdFunc;

		//
		// コンストラクタ
		//
		public FieldIdDisplayConverter(IDatabase db, Func<object, TableId> getTableIdFunc)
		{
			_db = db;
			_getTableIdFunc = getTableIdFunc;
		}

		//
		// パブリック関数群
		//
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return "";
			}

			FieldId id = (FieldId)value;
			TableId tableId = _getTableIdFunc(parameter);
			// A null value, an empty table id or a field missing from the table each give an empty
			// string; the lookup runs under the database access lock.
			if (tableId.IsEmpty)
			{
				return "";
			}

			using (_db.BeginAccessLock())
			{
				IField field = _db.GetTable(tableId).GetField(id);
				return (field == null) ? "" : field.Name;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException("FieldIdDisplayConverter.ConvertBack");
		}
	}
}
