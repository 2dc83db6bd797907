/*
 * Wraps a grid cell's field id or field id array in a FieldIdsValue for editing, taking the table
 * from the data item of the DataRecord passed as the converter parameter, and unwraps it on the
 * way back. The converter also acts as the selection container that holds the shared popup and
 * builds new values for the editor.
 */
using System;
using System.Windows.Data;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	public class FieldIdsConverter : IValueConverter, IFieldIdSelectionContainer
	{
		//
		// プロパティ群
		//
		public FieldSelectionPopup Popup { get; set; }

		//
		// パブリック関数群
		//
		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			ITableHolder tableHolder = (parameter as DataRecord).DataItem as ITableHolder;
			DataStructure.FieldId[] ids = GetFieldIds(value);

			return GetValue(tableHolder.Table, ids);
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			DataStructure.FieldId[] ids = (value as FieldIdsValue).FieldIds;
			// For a single FieldId target the first selected id is kept, with null when nothing is
			// selected; an array target gets all ids, and any other target type throws.
			if (targetType == typeof(DataStructure.FieldId))
			{
				if ((ids == null) || (ids.Length == 0))
				{
					return null;
				}
				return ids[0];
			}

			if (targetType == typeof(DataStructure.FieldId[]))
			{
				return ids;
			}

			throw new NotSupportedException();
		}

		//
		// プライベート関数群
		//
		private static DataStructure.FieldId[] GetFieldIds(object value)
		{
			if (value is DataStructure.FieldId)
			{
				return new DataStructure.FieldId[] { (DataStructure.FieldId)value };
			}

			return value as DataStructure.FieldId[];
		}

		//
		// インタフェース実装
		//
		public FieldIdsValue GetValue(DataStructure.ITable table, DataStructure.FieldId[] ids)
		{
			return new FieldIdsValue(table, ids, this);
		}
	}
}
