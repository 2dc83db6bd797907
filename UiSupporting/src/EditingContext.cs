using System;
using System.Threading.Tasks;
using DataStructure;
using DataStructure.EditLock;
using UiSupporting.DataGrid;

namespace UiSupporting {
	/// <summary>
	/// The start of an edit: either an error, or a go-ahead with the pending edit-lock request (if one
	/// was sent) that Update hands to the edited record.
	/// </summary>
	public class EditingContext : IDisposable {
		public EditingResult EditingResult { get; }

		/// <summary>The pending lock request, or null when no new lock was needed.</summary>
		public Task<LockResult> LockTask { get; }

		public bool IsError => EditingResult.IsError;

		public bool HasTask => LockTask != null;

		private EditingContext(EditingResult editingResult, Task<LockResult> lockTask = null) {
			EditingResult = editingResult;
			LockTask = lockTask;
		}

		public static EditingContext Create(Task<LockResult> lockTask = null) =>
			new EditingContext(EditingResult.Success(), lockTask);

		public static EditingContext Deleted() => new EditingContext(EditingResult.Deleted());

		public static EditingContext Commiting() => new EditingContext(EditingResult.Commiting());

		public static EditingContext NotPermitted() => new EditingContext(EditingResult.NotPermitted());

		public static EditingContext NotAllowManualInput() => new EditingContext(EditingResult.NotAllowManualInput());

		public static EditingContext ClientContentionOrRestriction(IDatabase db) =>
			new EditingContext(EditingResult.ClientContentionOrRestriction(db));

		/// <summary>
		/// Puts the record into editing (optionally filled from contentRecord) and lets it finish
		/// once the lock request is answered.
		/// </summary>
		public void Update(ViewRootRecord viewRootRecord, IRootRecord contentRecord = null) {
			if (viewRootRecord == null || !HasTask) {
				return;
			}
			viewRootRecord.SetEditing(contentRecord);
			viewRootRecord.Edit(this);
		}

		public void Dispose() {
		}
	}
}
