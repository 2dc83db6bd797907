/*
 * Models edit-lock holders and the outcome of a lock request. LockResult moves between the
 * EditLockResponse form and objects: FromResponse pairs session ids with user ids by position,
 * ToResponse writes the same fields back, and the static factories build success, contention and
 * error results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.EditLock
{
	public class LockOwner
	{
		public long SessionId { get; }
		public SpaceUserId UserId { get; }

		public LockOwner(long sessionId, SpaceUserId userId)
		{
			this.SessionId = sessionId;
			this.UserId = userId;
		}

		public static LockOwner Get(long sessionId, int userIdValue) =>
			sessionId > 0 ? new LockOwner(sessionId, SpaceUserId.Get(userIdValue)) : null;

		public void AddTo(Dictionary<long, LockOwner> ownerDic) =>
			ownerDic[this.SessionId] = this;
	}

	public class LockResult
	{
		public EditLockNo LockNo { get; set; }
		public LockOwner[] LockOwners { get; set; }
		public SpaceUserId RequesterUserId { get; set; }
		public long UpdatedServerAge { get; set; }
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Success is judged only by the lock number, not by ErrorMessage.
		/// </summary>
		public bool IsSuccess => this.LockNo.IsValid;
		/// <summary>
		/// A zero or negative age counts as no update.
		/// </summary>
		public bool SouldUpdate => this.UpdatedServerAge > 0;

		public static LockResult FromResponse(EditLockResponse response)
		{
			var result = new LockResult {
				LockOwners = GetLockOwners(response.OwnerSessionIds, response.OwnerUserIds),
				RequesterUserId = response.GetRequesterUserId(),
				UpdatedServerAge = response.UpdatedServerAge,
			};
			// A non-positive lock number leaves LockNo at its default, which IsSuccess then
			// judges.
			if(response.LockNo > 0)
				result.LockNo = new EditLockNo(response.LockNo);

			return result;
		}

		static LockOwner[] GetLockOwners(long[] sessionIds, int[] userIds)
		{
			if(sessionIds == null) return null;

			var result = new LockOwner[sessionIds.Length];
			for(int i = 0; i < sessionIds.Length; i++)
			{
				// User ids pair with session ids by index, and a null or shorter userIds array
				// gives SpaceUserId.Empty. Example: sessions {10, 11} and users {5} give owners
				// (10, 5) and (11, Empty).
				var userId = i < userIds?.Length ? SpaceUserId.Get(userIds[i]) : SpaceUserId.Empty;
				result[i] = new LockOwner(sessionIds[i], userId);
			}
			return result;
		}

		public void ToResponse(EditLockResponse response, SpaceUserId? requesterUserId)
		{
			// The check runs on the response being filled, before any of its fields is written.
			if( response.HasError )
				throw new ArgumentException("ToResponse() でエラーの変換は想定外。(ErrorMessage はクライアントでのみ使う)");

			response.LockNo = this.LockNo.Number;
			// With no owners, both owner arrays are written as null.
			response.OwnerSessionIds = this.LockOwners?.Select(o => o.SessionId).ToArray();
			response.OwnerUserIds = this.LockOwners?.Select(o => o.UserId.Value).ToArray();
			// A missing requester is sent as 0.
			response.RequesterUserId = requesterUserId.HasValue ? requesterUserId.GetValueOrDefault().Value : 0;
		}


		/// <summary>
		/// Each factory sets only its one property, and the rest keep their defaults.
		/// </summary>
		public static LockResult Success(EditLockNo lockNo) => new LockResult { LockNo = lockNo };
		public static LockResult Contention(LockOwner[] lockOwners) => new LockResult { LockOwners = lockOwners };
		public static LockResult Error(string msg) => new LockResult { ErrorMessage = msg };
		public string GetLockNoString(ILockManager lockManager) => this.LockNo.GetNumberString(lockManager);
	}
}
