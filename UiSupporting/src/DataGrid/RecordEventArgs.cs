/*
 * Event data for one view root record; a null record gives RecordId.Empty.
 */
using System;
using DataStructure;

namespace UiSupporting.DataGrid;

public class RecordEventArgs : EventArgs
{
	public ViewRootRecord? Record { get; }
	public RecordId RecordId => Record?.RecordId ?? RecordId.Empty;

	public RecordEventArgs(ViewRootRecord? record)
	{
		Record = record;
	}
}
