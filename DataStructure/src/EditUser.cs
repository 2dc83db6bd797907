/*
 * Records who created and last updated an item and when, keeping times as UTC ticks and converting
 * them to local time on read. It converts to and from EditUserContent for serialization and builds
 * new values from a CommitterContent at creation or update.
 */
using System;

using WebApiCommon.Db;
using WebApiCommon.ShareSpace.UserControl;

using DataStructure.Serialization;

namespace DataStructure
{
	/// <summary>編集者情報。</summary>
	public class EditUser
	{
		/// <summary>作成ユーザ。</summary>
		public SpaceUserId	CreationUserId	{ get; }

		/// <summary>最終更新ユーザ。</summary>
		public SpaceUserId	LastUpdateUserId	{ get; }

		internal long	CreationUtcTicks	{ get; }
		internal long	LastUpdateUtcTicks	{ get; }

		/// <summary>作成日時。1900/01/01 00:00:00 ～ 9999/12/30 23:59:59。 </summary>
		/// <remarks><note type="note">
		/// DateTime.MinValue, DateTime.MaxValue は範囲外。
		/// </note></remarks>
		public DateTime?	CreationDateTime	=> GetLocalTime( CreationUtcTicks );

		/// <summary>最終更新日時。1900/01/01 00:00:00 ～ 9999/12/30 23:59:59。 </summary>
		/// <remarks><note type="note">
		/// DateTime.MinValue, DateTime.MaxValue は範囲外。
		/// </note></remarks>
		public DateTime?	LastUpdateDateTime	=> GetLocalTime( LastUpdateUtcTicks );

		/// <summary>
		/// Zero or negative ticks mean no time and give null; otherwise the ticks are read as UTC
		/// and shifted to the local zone.
		/// </summary>
		private static DateTime? GetLocalTime( long utcTicks )
		{
			if( utcTicks <= 0 ) return null;
			return new DateTime( utcTicks, DateTimeKind.Utc ).ToLocalTime();
		}

		private EditUser( SpaceUserId creationUserId, SpaceUserId lastUpdateUserId, long creationUtcTicks, long lastUpdateUtcTicks )
		{
			CreationUserId		= creationUserId;
			LastUpdateUserId	= lastUpdateUserId;

			CreationUtcTicks	= creationUtcTicks;
			LastUpdateUtcTicks	= lastUpdateUtcTicks;
		}

		private EditUser( EditUserContent content )
		{
			CreationUserId		= content.GetCreationUserId();
			LastUpdateUserId	= content.GetLastUpdateUserId();

			CreationUtcTicks	= content.Ct;
			LastUpdateUtcTicks	= content.Lt;
		}

		internal static EditUser GetEditUser( EditUserContent content )
		{
			if( content == null ) return null;
			return new EditUser( content );
		}

		/// <summary>
		/// Mirror of the content constructor: writes back the Value of both user ids and both tick
		/// counts.
		/// </summary>
		internal EditUserContent GetContent()
		{
			var content = new EditUserContent();

			content.Cu = CreationUserId.Value;
			content.Ct = CreationUtcTicks;
			content.Lu = LastUpdateUserId.Value;
			content.Lt = LastUpdateUtcTicks;

			return content;
		}

		/// <summary>
		/// Creation sets both creator and last updater to the committer, with the same ticks for
		/// each.
		/// </summary>
		public static EditUser GetCreationUser( CommitterContent committer )
		{
			if( committer == null ) return null;
			var userId = SpaceUserId.Get(committer.User);
			return new EditUser( userId, userId, committer.UtcTicks, committer.UtcTicks );
		}

		/// <summary>
		/// Keeps the creator from originalUser; when it is null the creator is SpaceUserId.Empty
		/// with ticks 0, so CreationDateTime then reads null.
		/// </summary>
		public static EditUser GetUpdateUser( CommitterContent committer, EditUser originalUser )
		{
			if( committer == null ) return null;
			return new EditUser( originalUser?.CreationUserId     ?? SpaceUserId.Empty,
								 SpaceUserId.Get(committer.User),
								 originalUser?.CreationUtcTicks   ?? 0,
								 committer.UtcTicks );
		}
	}
}
