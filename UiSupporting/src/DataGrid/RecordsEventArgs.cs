/*
 * Event data naming a table and an array of record ids from it, both stored as given.
 */
using System;
using DataStructure;

namespace UiSupporting.DataGrid;

public class RecordsEventArgs : EventArgs
{
	public ITable Table { get; private set; }
	public RecordId[] RecordIds { get; private set; }

	public RecordsEventArgs(ITable table, RecordId[] recordIds)
	{
		Table = table;
		RecordIds = recordIds;
	}
}
