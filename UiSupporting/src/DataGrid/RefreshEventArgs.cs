/*
 * Event data holding an optional view record, optional field ids and a flag for ending the
 * target's edit mode, all stored as given.
 */
using System;
using DataStructure;

namespace UiSupporting.DataGrid;

public class RefreshEventArgs : EventArgs
{
	public IViewRecord? ViewRecord { get; }
	public FieldId[]? FieldIds { get; }
	public bool EndEditModeOfTarget { get; }

	public RefreshEventArgs(IViewRecord? viewRecord, FieldId[]? fieldIds, bool endEditModeOfTarget)
	{
		ViewRecord = viewRecord;
		FieldIds = fieldIds;
		EndEditModeOfTarget = endEditModeOfTarget;
	}
}
