using System;
using DataStructure;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// A value that could not be written into a cell of a view record (e.g. no such record, or a
	/// value the field can't take); it names the cell so the message can name its field.
	/// </summary>
	public class InvalidValueException : Exception
	{
		public ViewRootRecord ViewRootRecord { get; }

		public int CellIndex { get; }

		public InvalidValueException(ViewRootRecord viewRootRecord, int cellIndex)
			: base("invalid cell value")
		{
			ViewRootRecord = viewRootRecord;
			CellIndex = cellIndex;
		}

		/// <summary>The message for the user, naming the field of the cell when it is known.</summary>
		public string GetErrorMessage(IDatabase db)
		{
			string fieldName;
			using (db.BeginAccessLock())
			{
				fieldName = ViewRootRecord?.ViewBand?.GetField(CellIndex)?.Name;
			}
			return fieldName == null
				? "入力された値が正しくありません。"
				: "「" + fieldName + "」に入力された値が正しくありません。";
		}
	}
}
