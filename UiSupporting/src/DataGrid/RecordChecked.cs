using System;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// A batch of check-state changes of a ViewTable's rows: the table is told once, when the batch
	/// is disposed.
	/// </summary>
	public class RecordChecked : IDisposable
	{
		private readonly ViewTable _viewTable;

		internal RecordChecked(ViewTable viewTable)
		{
			_viewTable = viewTable;
		}

		public void Set(ViewRootRecord viewRootRecord, bool isChecked)
		{
			viewRootRecord?.SetIsChecked(isChecked);
		}

		public void Dispose()
		{
			_viewTable.NotifyRecordCheckChanged();
		}
	}
}
