using System.Threading.Tasks;
using DataStructure.EditLock;

namespace UiSupporting {
	/// <summary>
	/// Edit-lock state of an editor that is not a grid row (table, value list, field definition).
	/// </summary>
	public class EditInfo {
		private TaskCompletionSource<bool> _lockingSource;

		public EditStatus Status { get; private set; } = EditStatus.NoEdit;

		public EditLockNo LockNo { get; private set; } = EditLockNo.Empty;

		public bool IsNoEdit => Status == EditStatus.NoEdit;

		public void Locking() {
			Status = EditStatus.Locking;
			_lockingSource = new TaskCompletionSource<bool>();
		}

		public void Locked(EditLockNo lockNo) {
			LockNo = lockNo;
			Status = EditStatus.Locked;
			_lockingSource?.TrySetResult(true);
		}

		public void Commiting() {
			Status = EditStatus.Commiting;
		}

		public void Clear() {
			LockNo = EditLockNo.Empty;
			Status = EditStatus.NoEdit;
			_lockingSource?.TrySetResult(false);
			_lockingSource = null;
		}

		public bool HasDataToCommit() => HasDataToCommit(Status);

		/// <summary>
		/// Waits while the lock request is pending; true when the lock is held.
		/// </summary>
		public async Task<bool> HasEditLockAsync() {
			var source = _lockingSource;
			if (Status == EditStatus.Locking && source != null) {
				await source.Task;
			}
			return Status == EditStatus.Locked;
		}

		/// <summary>
		/// A lock pending or held means there are edits to commit.
		/// </summary>
		public static bool HasDataToCommit(EditStatus status) {
			return status == EditStatus.Locking || status == EditStatus.Locked;
		}
	}
}
