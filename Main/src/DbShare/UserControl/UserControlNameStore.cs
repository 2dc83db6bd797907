/*
 * Builds lookup tables that turn user, terminal and DB ids taken from history items into display
 * names, and records which ids appeared in that history. The constructor does all the work: it
 * reads every history item first, then lets the name info overwrite names and fill the deleted
 * sets, and after that the instance is only read. Each name getter returns an empty string for an
 * empty id and the unknown-name constant for an id with no entry.
 */
using DataStructure;
using DataStructure.UserControl;
using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// ユーザー名一覧
	/// </summary>
	internal class UserControlNameStore
	{
		/****************************************************************/
		/// <summary>
		/// 不明なユーザー
		/// </summary>
		private const string UnknownName = "(不明)";

		/****************************************************************/
		/// <summary>
		/// 削除済のユーザーID一覧
		/// </summary>
		private readonly HashSet<SpaceUserId> _deletedUserIdSet;

		/// <summary>
		/// 削除済のユーザーDBID一覧
		/// </summary>
		private readonly HashSet<DbId> _deletedDbIdSet;

		/// <summary>
		/// ユーザー名一覧
		/// </summary>
		private readonly Dictionary<SpaceUserId, string> _userNameDic = new Dictionary<SpaceUserId, string>();

		/// <summary>
		/// 端末名一覧
		/// </summary>
		private readonly Dictionary<TerminalId, string> _terminalNameDic = new Dictionary<TerminalId, string>();

		/// <summary>
		/// DB名一覧
		/// </summary>
		private readonly Dictionary<DbId, string> _dbNameDic = new Dictionary<DbId, string>();

		/// <summary>
		/// 履歴に登場した作業ユーザー一覧
		/// </summary>
		private readonly HashSet<SpaceUserId> _historyUserIdSet = new HashSet<SpaceUserId>();

		/// <summary>
		/// 履歴に登場した端末一覧
		/// </summary>
		private readonly HashSet<TerminalId> _historyTerminalIdSet = new HashSet<TerminalId>();

		/// <summary>
		/// 履歴に登場したDB一覧
		/// </summary>
		private readonly HashSet<DbId> _historyDbIdSet = new HashSet<DbId>();

		/****************************************************************/
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public UserControlNameStore(UserControlHistoryNameInfo nameInfo, UserControlHistoryItemContent[] historyItems)
		{
			// 履歴アイテムから情報を構築（アイテムに記録された名前を優先登録し、より鮮度の高いnameInfoで上書きする）
			foreach (var item in historyItems)
			{
				// Empty ids are never collected, so the id arrays returned later contain no empty
				// id.
				var userId = item.GetSpaceUserId();
				if (!userId.IsEmpty)
					this._historyUserIdSet.Add(userId);

				var terminalId = item.GetTerminalId();
				if (!terminalId.IsEmpty)
				{
					this._historyTerminalIdSet.Add(terminalId);
					// A later item overwrites an earlier one: if terminal T is named "A" in one
					// item and "B" in a following item, "B" is kept. A null or empty name leaves
					// any earlier name in place.
					if (item.GetTerminalName() is string terminalName && !string.IsNullOrEmpty(terminalName))
						this._terminalNameDic[terminalId] = terminalName;
				}

				var dbId = item.GetDbId();
				// DbIdを持たないレコードはDB名の記録をスキップ
				if (!dbId.IsEmpty)
				{
					this._historyDbIdSet.Add(dbId);
					// A name recorded in an item is only a fallback, because an entry for the same
					// id in nameInfo.DbNames replaces it below.
					if (item.A?.GetLastDbName() is string dbName && !string.IsNullOrEmpty(dbName))
						this._dbNameDic[dbId] = dbName;
				}
			}

			// nameInfoから情報を構築（setすることで新しい情報に上書きする）
			if (nameInfo is null)
				return;

			// History items add no user names, so without UserNames every non-empty user id
			// resolves to the unknown-name constant.
			if (nameInfo.UserNames != null)
			{
				foreach (var userName in nameInfo.UserNames)
					this._userNameDic[userName.GetUserId()] = userName.DisplayName;
				// The deleted-user set is created only here, so it stays null when nameInfo or its
				// UserNames is null.
				this._deletedUserIdSet = new HashSet<SpaceUserId>(nameInfo.UserNames.Where(u => u.IsDeleted).Select(u => u.GetUserId()));
			}

			if (nameInfo.DbNames != null)
			{
				foreach (var dbName in nameInfo.DbNames)
					this._dbNameDic[DbId.Get(dbName.Db)] = dbName.DisplayName;
				// As with users, the deleted-DB set stays null when nameInfo or DbNames is null,
				// and a repeated Db value collapses to one entry.
				this._deletedDbIdSet = new HashSet<DbId>(nameInfo.DbNames.Where(d => d.IsDeleted).Select(d => DbId.Get(d.Db)));
			}
		}

		/// <summary>
		/// ユーザー名を取得
		/// </summary>
		public string GetUserName(SpaceUserId spaceUserId)
		{
			if (spaceUserId.IsEmpty)
				return "";

			if (!this._userNameDic.TryGetValue(spaceUserId, out string value))
				return UnknownName;

			return value;
		}

		/// <summary>
		/// 端末名を取得
		/// </summary>
		public string GetTerminalName(TerminalId terminalId)
		{
			if (terminalId.IsEmpty)
				return "";

			if (!this._terminalNameDic.TryGetValue(terminalId, out string value))
				return UnknownName;

			return value;
		}

		/// <summary>
		/// DB名を取得
		/// </summary>
		public string GetDbName(DbId dbId)
		{
			if (dbId.IsEmpty)
				return "";

			if (!this._dbNameDic.TryGetValue(dbId, out string value))
				return UnknownName;

			return value;
		}

		/// <summary>
		/// 作業ユーザーID一覧を取得
		/// </summary>
		public SpaceUserId[] GetHistoryUserIds()
		{
			return this._historyUserIdSet.ToArray();
		}

		/// <summary>
		/// 端末ID一覧を取得
		/// </summary>
		public TerminalId[] GetHistoryTerminalIds()
		{
			return this._historyTerminalIdSet.ToArray();
		}

		/// <summary>
		/// DBID一覧を取得
		/// </summary>
		public DbId[] GetHistoryDbIds()
		{
			return this._historyDbIdSet.ToArray();
		}

		/// <summary>
		/// ユーザーが削除済か
		/// </summary>
		public bool IsDeleted(SpaceUserId userId)
		{
			// A null set means no user names were given, and in that case every user id is
			// reported as deleted, including ids that never appeared in the history.
			if (this._deletedUserIdSet is null)
				return true;
			return this._deletedUserIdSet.Contains(userId);
		}

		/// <summary>
		/// DBが削除済か
		/// </summary>
		public bool IsDeleted(DbId dbId)
		{
			// The same rule holds for DBs: without DbNames, every DB id counts as deleted.
			if (this._deletedDbIdSet is null)
				return true;
			return this._deletedDbIdSet.Contains(dbId);
		}
	}
}
