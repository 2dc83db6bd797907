using System;
using System.Windows;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.RecordOrdering
{
	/// <summary>
	/// Asks the owner to start ordering the table's records: from the menu (no record), or when
	/// the user drags a top-level row by its record selector (that row).
	/// </summary>
	public class RecordOrderingHelper
	{
		private readonly XamDataGrid _dataGrid;
		private ViewRootRecord _pressedRecord;
		private Point _pressedPoint;

		public event EventHandler<RecordEventArgs> RecordOrdering;

		public RecordOrderingHelper(XamDataGrid dataGrid)
		{
			_dataGrid = dataGrid;
		}

		public void InvokeRecordOrdering(ViewRootRecord record)
		{
			RecordOrdering?.Invoke(this, new RecordEventArgs(record));
		}

		/// <summary>
		/// A press on the record selector of a top-level row may start a drag; true when the
		/// press was taken for that.
		/// </summary>
		public bool DataGridMouseDown(object originalSource)
		{
			_pressedRecord = null;
			var source = originalSource as DependencyObject;
			if (source.GetAncestorFromType<RecordSelector>() == null)
				return false;
			var record = source.GetDataRecordPresenter().GetDataRecord();
			_pressedRecord = record?.DataItem as ViewRootRecord;
			_pressedPoint = Mouse.GetPosition(_dataGrid);
			return false;
		}

		public void DataGridMouseUp()
		{
			_pressedRecord = null;
		}

		/// <summary>Dragging the pressed row asks for ordering with that row.</summary>
		public void DataGridMouseMove(object originalSource)
		{
			var record = _pressedRecord;
			if (record == null)
				return;
			if (Mouse.LeftButton != MouseButtonState.Pressed)
			{
				_pressedRecord = null;
				return;
			}
			var point = Mouse.GetPosition(_dataGrid);
			if (Math.Abs(point.Y - _pressedPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			_pressedRecord = null;
			if (!record.IsNewRecord)
				InvokeRecordOrdering(record);
		}
	}
}
