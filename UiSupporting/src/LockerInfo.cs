using DataStructure.EditLock;
using WebApiCommon.ShareSpace.UserControl;

namespace UiSupporting {
	/// <summary>
	/// Who holds an edit lock that the server refused.
	/// </summary>
	public class LockerInfo {
		public LockOwner[] LockOwners { get; }
		public SpaceUserId RequesterUserId { get; }

		public LockerInfo(LockResult lockResult) {
			LockOwners = lockResult.LockOwners;
			RequesterUserId = lockResult.RequesterUserId;
		}

		/// <summary>
		/// True when every owner of the lock is the requesting user (e.g. a session left by a crash).
		/// </summary>
		public bool IsSelfLock() {
			if (LockOwners == null || LockOwners.Length == 0 || RequesterUserId.Equals(SpaceUserId.Empty)) return false;
			foreach (LockOwner owner in LockOwners) {
				if (!owner.UserId.Equals(RequesterUserId)) return false;
			}
			return true;
		}
	}
}
