/*
 * Holds user-control history entries as properties with one- or two-letter names, each with a
 * display name, plus typed getters that rebuild id wrappers and local times from the stored
 * primitives. Get builds an entry stamped with the current UTC ticks. AdditionalInfo picks the
 * newer of two stored name values and turns an optional tick count into a local time.
 */
using CommonData;
using System;
using System.ComponentModel;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.UserControl
{
	/// <summary>
	/// ユーザー制御履歴
	/// </summary>
	public class UserControlHistoryContent
	{
		public UserControlHistoryItemContent[] Items { get; set; }
	}

	/// <summary>
	/// ユーザー制御履歴項目
	/// </summary>
	public class UserControlHistoryItemContent
	{
		/// <summary>ユーザー制御タイプ</summary>
		[DisplayName("UserControlType")]
		public UserControlType C { get; set; }

		/// <summary>発生時刻(UTCティック)</summary>
		[DisplayName("UTC ticks")]
		[Browsable(false)]
		public long I { get; set; }

		/// <summary>発生時刻(Local)</summary>
		[DisplayName("LocalTime")]
		public string LocalTimeStr => GetLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

		/// <summary>スペースユーザーID</summary>
		[DisplayName("SpaceUserId")]
		public int U { get; set; }

		/// <summary>ターミナルID</summary>
		[DisplayName("TerminalId")]
		public long T { get; set; }

		/// <summary>ターミナル名</summary>
		[DisplayName("TerminalName")]
		public string N { get; set; }

		/// <summary>DbId</summary>
		[DisplayName("DbId")]
		public long D { get; set; }

		/// <summary>セッションID</summary>
		[DisplayName("SessionId")]
		public long S { get; set; }

		/// <summary>付加情報</summary>
		[DisplayName("Additional")]
		public AdditionalInfo A { get; set; }

		public static UserControlHistoryItemContent Get(
			UserControlType type,
			SpaceUserId spaceUserId,
			TerminalId terminalId,
			string terminalName,
			DbId dbId,
			long sessionId,
			AdditionalInfo additionalInfo)
		{
			return new UserControlHistoryItemContent
			{
				C = type,
				I = DateTime.UtcNow.Ticks,
				U = spaceUserId.Value,
				T = terminalId.Id,
				N = terminalName,
				D = dbId.Value,
				S = sessionId,
				A = additionalInfo,
			};
		}

		public UserControlType GetControlType() => C;

		public string GetUserControlTypeName() => NameAttribute.GetName(C);

		public DateTime GetLocalTime() => new DateTime(I, DateTimeKind.Utc).ToLocalTime();

		public SpaceUserId GetSpaceUserId() => SpaceUserId.Get(U);

		public TerminalId GetTerminalId() => TerminalId.Get(T);

		public string GetTerminalName() => N;

		public DbId GetDbId() => DbId.Get(D);

		public long GetSessionId() => S;
	}

	/// <summary>
	/// 付加情報
	/// </summary>
	public class AdditionalInfo
	{
		/// <summary>dbName(old)</summary>
		[DisplayName("DB name")]
		public string D { get; set; }

		/// <summary>dbName(new)</summary>
		[DisplayName("DB name(new)")]
		public string D2 { get; set; }

		/// <summary>spaceName(old)</summary>
		[DisplayName("Space name")]
		public string S { get; set; }

		/// <summary>spaceName(new)</summary>
		[DisplayName("Space name(new)")]
		public string S2 { get; set; }

		/// <summary>存在日時(UTC)</summary>
		[DisplayName("UtcTicks")]
		public long T { get; set; }

		/// <summary>対象ユーザーID</summary>
		[DisplayName("Target User")]
		public int U { get; set; }

		/// <summary>e-mail</summary>
		[DisplayName("E-mail")]
		public string E { get; set; }


		/// <summary>
		/// Prefers D2 over D and treats empty like null; for example D = "A" and D2 = "" give "A",
		/// and two empty values give null.
		/// </summary>
		public string GetLastDbName()
		{
			if (!String.IsNullOrEmpty(D2))
				return D2;
			if (!String.IsNullOrEmpty(D))
				return D;
			return null;
		}

		/// <summary>
		/// Same rule as GetLastDbName, applied to S2 and S.
		/// </summary>
		public string GetLastSpaceName()
		{
			if (!String.IsNullOrEmpty(S2))
				return S2;
			if (!String.IsNullOrEmpty(S))
				return S;
			return null;
		}

		public DateTime? GetLocalTime()
		{
			// Zero or negative ticks are treated as absent, so null is returned instead of a
			// DateTime built from them.
			if (T <= 0) return null;
			return new DateTime(T, DateTimeKind.Utc).ToLocalTime();
		}

		public SpaceUserId GetTargetUserId() => SpaceUserId.Get(U);
	}
}
