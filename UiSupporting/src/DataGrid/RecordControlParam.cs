using System;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// What the record-actions popup may offer for a grid record: open, delete, and the caption
	/// of the delete's not-permitted message. A missing function allows the action.
	/// </summary>
	public class RecordControlParam
	{
		public Func<Record, bool> CanOpenRecordFunc { get; set; }
		public Func<Record, bool> CanDeleteRecordFunc { get; set; }
		public Func<Record, string> GetDeleteRecordCaptionFunc { get; set; }

		public bool CanOpenRecord(Record record) => CanOpenRecordFunc?.Invoke(record) ?? true;

		public bool CanDeleteRecord(Record record) => CanDeleteRecordFunc?.Invoke(record) ?? true;

		public string GetDeleteRecordCaption(Record record) => GetDeleteRecordCaptionFunc?.Invoke(record);
	}
}
