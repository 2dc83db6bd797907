using System.Windows;
using DataStructure;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Cell input and calculation auto-input state of a view record (root or child).
	/// </summary>
	public static class ViewRecordExtensions
	{
		/// <summary>
		/// Writes a value into the field's cell as if typed: through the row's indexer when the
		/// field is shown, otherwise straight into the record; both need the row to be writable.
		/// </summary>
		public static void InputCell(this IViewRecord viewRecord, IField field, object value)
		{
			var index = viewRecord.ViewBand.FindUiFieldIndex(field.Id);
			if (index >= 0)
			{
				viewRecord[index] = value;
				return;
			}
			using (viewRecord.Db.BeginAccessLock())
			{
				if (!viewRecord.ViewRoot.CheckWrite(field))
					return;
				var record = viewRecord.Record;
				record.SetCell(field.Id, field.NormalizeCellValue(value));
				ViewRootRecord.ProcessAfterSetValue(viewRecord, field.ReferencedFieldIds, record, field);
			}
		}

		/// <summary>Forces calculation auto-input of the cell on or off while the row is edited.</summary>
		public static void SetCalculationAutoInputMode(this IViewRecord viewRecord, FieldId fieldId, bool mode)
		{
			var state = viewRecord.ViewRoot.GetEditingRecordCellState(true);
			state.SetCalculationAutoInputMode(viewRecord.Record, fieldId, mode);
		}

		public static bool IsCalculationAutoInputOn(this IViewRecord viewRecord, IField field)
		{
			var viewRoot = viewRecord.ViewRoot;
			return DataGridHelper.IsCalculationAutoInputOn(field, viewRecord.Record, viewRoot.GetEditingRecordCellState(false), viewRoot);
		}

		public static IViewRecord GetViewRecord(this Record record)
		{
			return DataGridHelper.GetViewRecord(record);
		}

		public static ViewRootRecord GetViewRootRecord(this Record ultimateParentRecord)
		{
			return DataGridHelper.GetViewRootRecord(ultimateParentRecord);
		}

		/// <summary>
		/// The first cell (in display order) that the user may type into: a shown, writable data
		/// field that is not calculated; null when there is none.
		/// </summary>
		public static Cell FindEditableCell(this DataRecord record)
		{
			foreach (var uiField in DataGridFieldManager.GetPositionSortedNormalFields(record.FieldLayout, true))
			{
				if (uiField.Visibility != Visibility.Visible || uiField.IsReadOnly == true || uiField.AllowEdit == false) continue;
				var dbField = DataGridFieldManager.GetDbField(uiField, false);
				if (dbField == null || dbField.IsCalculated()) continue;
				return record.Cells[uiField];
			}
			return null;
		}
	}
}
