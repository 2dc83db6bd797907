/*
 * Keeps a bindable list of share spaces in step with server results. Update merges active and
 * expired spaces into ShareSpaceInfoItems, reusing an existing item whenever its SpaceId matches.
 * Each item refreshes its DB, trash DB and terminal record collections the same way. Every level
 * builds a temporary list, sorts it and then replaces the collection contents inside a BeginUpdate
 * scope, so records no longer returned drop out while surviving objects keep their identity.
 * Lookup helpers search the current lists by space, DB or terminal id.
 */
using DataStructure;
using Infragistics.Collections;
using UiSupporting;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;
using System.Windows.Media;

namespace Main.DbShare
{
	/// <summary>
	/// 共有スペース情報FormModelのViewModel
	/// WebApi取得結果を含む<see cref="ShareSpaceInfoItem"/>のコレクションを保持し、
	/// 更新処理などを担う。
	/// </summary>
	public class ShareSpaceInfoViewModel
	{
		/// <summary>
		/// Its contents are replaced as a whole by Update; callers bind to it and search it through
		/// the lookup methods.
		/// </summary>
		public ObservableCollectionExtended<ShareSpaceInfoItem> ShareSpaceInfoItems { get; } =
			new ObservableCollectionExtended<ShareSpaceInfoItem>();

		/// <summary>
		/// Either input may be null, and when both the active array and the expired list are null
		/// the list is simply emptied. A space present in neither input is dropped, because only
		/// items placed in the new list survive.
		/// </summary>
		public void Update(
			ShareSpaceProperty[] shareSpaces, ExpiredInfo expiredInfo,
			TerminalProperty[] proTerminals, TerminalId thisTerminalId)
		{
			var items = ShareSpaceInfoItems;
			// A null terminal array yields an empty set, so isSameAdminPro is false for every
			// terminal further down.
			var proTerminalIdSet = new HashSet<TerminalId>(
				proTerminals?.Select(t => t.GetTerminalId()) ?? new TerminalId[ 0 ] );
			var expiredSpaces = expiredInfo?.Spaces;

			if ( shareSpaces == null && expiredSpaces == null )
			{
				items.Clear();
				return;
			}
			using ( ControlUtility.BeginUpdate( items ) )
			{
				// Indexes the current items by SpaceId so that GetItem can hand back the existing
				// object; ToDictionary throws if two items share a SpaceId.
				var dic = items.ToDictionary( item => item.SpaceId );
				ShareSpaceInfoItem GetItem( SpaceId spaceId )
				{
					if ( !dic.TryGetValue( spaceId, out var item ) )
						item = new ShareSpaceInfoItem( spaceId );
					return item;
				}

				var list = new List<ShareSpaceInfoItem>();
				if ( shareSpaces != null )
					foreach ( var shareSpace in shareSpaces )
					{
						var item = GetItem( shareSpace.GetSpaceId() );
						UpdateItem( item, shareSpace, proTerminalIdSet, thisTerminalId );
						list.Add( item );
					}
				// 有効期限切れの共有スペースも一覧に含める
				if ( expiredSpaces != null )
					foreach ( var expiredSpace in expiredSpaces )
					{
						var item = GetItem( expiredSpace.GetSpaceId() );
						// Expired entries are appended after the active ones, but the sort below
						// decides the final order.
						UpdateItem( item, expiredSpace, expiredInfo.RevivalDays );
						list.Add( item );
					}
				list.Sort( CompareShareSpaceInfoItem );
				// Clearing and re-adding inside the BeginUpdate scope replaces the contents in one
				// pass, while reused items keep their bound state.
				items.Clear();
				items.AddRange( list );
			}
		}

		/// <summary>
		/// Copies every field of an active space and resets the expiry fields, so an item that was
		/// expired on the previous call no longer shows a limit date or revival days.
		/// </summary>
		private static void UpdateItem(
			ShareSpaceInfoItem item,
			ShareSpaceProperty shareSpace, HashSet<TerminalId> proTerminalIdSet, TerminalId thisTerminalId )
		{
			item.SpaceType = shareSpace.SpaceType;
			item.SpaceDbsMax = shareSpace.SpaceDbsMax;
			item.SpaceRecordsMax = shareSpace.SpaceRecordsMax;
			item.SpaceTerminalsMax = shareSpace.SpaceTerminalsMax;
			item.SpaceAccessTimeLimitHours = shareSpace.SpaceAccessTimeLimitHours;
			item.SpaceAccessTimeHours = shareSpace.SpaceAccessTimeHours;
			item.Name = shareSpace.Name;
			item.DbInfoRecords.Update( item, shareSpace.Dbs );
			item.TrashDbInfoRecords.Update( item, shareSpace.TrashDbs );
			item.TerminalInfoRecords.Update( item, shareSpace.Terminals, proTerminalIdSet, thisTerminalId );
			item.LimitSerial = null;
			item.RevivalDays = 0;
		}

		/// <summary>
		/// Expired spaces carry no quotas or children, so the limits are zeroed and the child
		/// collections emptied rather than kept from an earlier active state.
		/// </summary>
		private static void UpdateItem(
			ShareSpaceInfoItem item,
			ExpiredSpaceProperty expiredSpace, int revivalDays )
		{
			item.SpaceType = expiredSpace.SpaceType;
			item.SpaceDbsMax = 0;
			item.SpaceRecordsMax = 0;
			item.SpaceTerminalsMax = 0;
			item.SpaceAccessTimeLimitHours = 0;
			item.SpaceAccessTimeHours = 0;
			item.Name = expiredSpace.Name;
			item.DbInfoRecords.Clear();
			item.TrashDbInfoRecords.Clear();
			item.TerminalInfoRecords.Clear();
			item.LimitSerial = expiredSpace.Limit;
			item.RevivalDays = revivalDays;
		}

		// 一覧はソートして表示する
		private static int CompareShareSpaceInfoItem(
			ShareSpaceInfoItem a, ShareSpaceInfoItem b )
		{
			// SpaceTypeの降順、同じなら名前順
			var di = (int)b.SpaceType - (int)a.SpaceType;
			// Example: a.SpaceType 1 and b.SpaceType 2 give di = 1, so a sorts after b; equal
			// types fall through to the name comparison, where a null name sorts first.
			if ( di != 0 )
				return di;
			return string.Compare( a.Name, b.Name );
		}

		/// <summary>
		/// 作成可能な共有スペースが存在するか
		/// </summary>
		public bool HasFreeSpace()
		{
			// True when at least one listed item is of the Free type; an empty list gives false.
			return ShareSpaceInfoItems.Any( item => item.SpaceType == ShareSpaceType.Free );
		}

		/// <summary>
		/// 指定された共有スペースに対応する<see cref="ShareSpaceInfoItem"/>を取得する
		/// </summary>
		public ShareSpaceInfoItem GetShareSpaceInfoItem( SpaceId spaceId )
		{
			// An empty id returns null without scanning the list.
			if ( spaceId.IsEmpty )
				return null;

			return ShareSpaceInfoItems.FirstOrDefault( item => item.SpaceId == spaceId );
		}

		/// <summary>
		/// 指定されたDBに対応する<see cref="ShareDbInfoViewRecord"/>を取得する
		/// </summary>
		public ShareDbInfoViewRecord FindDbInfo( DbId dbId )
		{
			if ( dbId.IsEmpty )
				return null;

			// Searches only the DbInfoRecords of each space, not the trash records, and returns
			// the first record whose DbId matches.
			foreach ( var item in ShareSpaceInfoItems )
				foreach ( var record in item.DbInfoRecords )
					if ( record.DbId == dbId )
						return record;

			return null;
		}
	}

	/// <summary>
	/// WebApiから取得した<see cref="ShareSpaceProperty"/>を包含し、FormModelへのバインド用プロパティを
	/// 持つ。
	/// </summary>
	public class ShareSpaceInfoItem : AbstractViewModel
	{
		public SpaceId SpaceId { get; }
		public ShareSpaceType SpaceType { get; set; }
		public int SpaceDbsMax { get; set; }
		public int SpaceRecordsMax { get; set; }
		public int SpaceTerminalsMax { get; set; }
		public int SpaceAccessTimeLimitHours { get; set; }
		public int SpaceAccessTimeHours { get; set; }
		public int? LimitSerial { get; set; }
		/// <summary>
		/// Null when no serial is set, which holds for every active space after Update.
		/// </summary>
		public DateTime? LimitDate => LimitSerial.HasValue
			? TimeUtility.ParseDateSerial( LimitSerial.Value )
			: (DateTime?)null;
		public int RevivalDays { get; set; }

		string _name;
		public string Name
		{
			get { return _name; }
			// DisplayName is derived from Name, so its change is announced whenever SetValue
			// reports that Name changed.
			set { if ( SetValue( ref _name, value ) ) OnPropertyChanged( "DisplayName" ); }
		}
		public string DisplayName => Name;

		public string SpaceTypeName => GetTypeName( SpaceType );
		public Brush SpaceTypeBrush => GetTypeBrush( SpaceType );

		/// <summary>
		/// Created once and refreshed in place by UpdateItem, so bindings to these collections stay
		/// valid across updates.
		/// </summary>
		public ShareDbInfoViewRecordCollection DbInfoRecords { get; }
			= new ShareDbInfoViewRecordCollection();
		public ShareDbInfoViewRecordCollection TrashDbInfoRecords { get; }
			= new ShareDbInfoViewRecordCollection();
		public TerminalInfoViewRecordCollection TerminalInfoRecords { get; }
			= new TerminalInfoViewRecordCollection();

		public ShareSpaceInfoItem( SpaceId spaceId )
		{
			SpaceId = spaceId;
		}

		/// <summary>
		/// 指定されたPCが共有スペースに参加済みか
		/// </summary>
		public bool IsJoined( TerminalId terminalId )
		{
			// Checks only the current terminal records, so the answer reflects the last Update; an
			// expired space has no records and returns false.
			return TerminalInfoRecords.Any( r => r.TerminalId == terminalId );
		}

		private static string GetTypeName( ShareSpaceType spaceType )
		{
			switch ( spaceType )
			{
			case ShareSpaceType.Free:
				return "無料";
			case ShareSpaceType.Paid:
				return "有料";
			default:
				return "";
			}
		}

		private static Brush GetTypeBrush( ShareSpaceType spaceType )
		{
			switch ( spaceType )
			{
			case ShareSpaceType.Free:
				return Brushes.IndianRed;
			case ShareSpaceType.Paid:
				return Brushes.CornflowerBlue;
			default:
				return Brushes.Gray;
			}
		}

		public ShareDbInfoViewRecord GetDbInfo( DbId dbId )
		{
			return DbInfoRecords.FirstOrDefault( record => record.DbId == dbId );
		}

		public TerminalInfoViewRecord GeTerminalInfo( TerminalId terminalId )
		{
			return TerminalInfoRecords.FirstOrDefault( record => record.TerminalId == terminalId );
		}

		/// <summary>
		/// Builds a fresh set on each call, so the caller may change it without affecting the
		/// records.
		/// </summary>
		public HashSet<TerminalId> GetTerminalSet()
		{
			return new HashSet<TerminalId>( TerminalInfoRecords.Select( r => r.TerminalId ) );
		}
	}

	public class ShareDbInfoViewRecordCollection : ObservableCollectionExtended<ShareDbInfoViewRecord>
	{
		/// <summary>
		/// A null array empties the collection; otherwise records are reused by DbId, refreshed
		/// from their properties and re-sorted by name.
		/// </summary>
		public void Update( ShareSpaceInfoItem shareSpaceInfo, DbProperty[] dbs )
		{
			if ( dbs == null )
			{
				Clear();
				return;
			}
			using ( ControlUtility.BeginUpdate( this ) )
			{
				var dic = this.ToDictionary( record => record.DbId );
				var list = new List<ShareDbInfoViewRecord>();
				foreach ( var property in dbs )
				{
					var dbId = DbId.Get( property.Db );
					if ( !dic.TryGetValue( dbId, out var item ) )
						item = new ShareDbInfoViewRecord( shareSpaceInfo, dbId );
					item.Name = property.Name;
					item.SetDbProperty( property );
					list.Add( item );
				}
				// string.Compare is culture-sensitive and orders a null name before any other.
				list.Sort( ( a, b ) => string.Compare( a.Name, b.Name ) );
				Clear();
				AddRange( list );
			}
		}
	}

	/// <summary>
	/// WebApiから取得した<see cref="DbProperty"/>を包含し、FormModelへのバインド用プロパティを
	/// 持つ。
	/// </summary>
	public class ShareDbInfoViewRecord : AbstractViewModel
	{
		public ShareSpaceInfoItem ShareSpaceInfo { get; }
		public DbId DbId { get; }

		string _name;
		[DisplayName( "DB名" )]
		public string Name
		{
			get { return _name; }
			set { SetValue( ref _name, value ); }
		}

		int _recordCount;
		[DisplayName( "レコード数" )]
		public string RecordCountString => _recordCount.ToCommaString();

		DateTime? _trashLimit;
		[DisplayName( "有効期限" )]
		public DateTime? TrashLimit => _trashLimit;

		public ShareDbInfoViewRecord( ShareSpaceInfoItem shareSpaceInfo, DbId dbId )
		{
			ShareSpaceInfo = shareSpaceInfo;
			DbId = dbId;
		}

		/// <summary>
		/// Gives the raw count for callers that need a number rather than the formatted string.
		/// </summary>
		public int GetRecordCount()
		{
			return _recordCount;
		}

		public void SetDbProperty( DbProperty dbProperty )
		{
			if ( SetValue( ref _recordCount, dbProperty.RecordCount ) )
				OnPropertyChanged( "RecordCountString" );
			// The limit arrives already converted to local time; the read-only TrashLimit depends
			// on this explicit notification.
			if ( SetValue( ref _trashLimit, dbProperty.GetTrashLimitLocalTime() ) )
				OnPropertyChanged( "TrashLimit" );
		}
	}

	public class TerminalInfoViewRecordCollection : ObservableCollectionExtended<TerminalInfoViewRecord>
	{
		/// <summary>
		/// Uses the same merge as the DB collection, keyed by TerminalId. Each record's kind is
		/// recomputed on every call because the management set and the current terminal can change
		/// between calls.
		/// </summary>
		public void Update(
			ShareSpaceInfoItem shareSpaceInfo, TerminalProperty[] terminals,
			HashSet<TerminalId> proTerminalIdSet, TerminalId thisTerminalId )
		{
			if ( terminals == null )
			{
				Clear();
				return;
			}
			using ( ControlUtility.BeginUpdate( this ) )
			{
				var dic = this.ToDictionary( record => record.TerminalId );
				var list = new List<TerminalInfoViewRecord>();
				foreach ( var property in terminals )
				{
					var terminalId = property.GetTerminalId();
					if ( !dic.TryGetValue( terminalId, out var item ) )
						item = new TerminalInfoViewRecord( shareSpaceInfo, terminalId );
					item.Name = property.Name;
					item.SetPcKind( proTerminalIdSet.Contains( terminalId ),
						terminalId == thisTerminalId );
					list.Add( item );
				}
				list.Sort( ( a, b ) => string.Compare( a.Name, b.Name ) );
				Clear();
				AddRange( list );
			}
		}
	}

	public class TerminalInfoViewRecord : AbstractViewModel
	{
		public ShareSpaceInfoItem ShareSpaceInfo { get; }
		public TerminalId TerminalId { get; }

		string _name;
		[DisplayName( "PC名" )]
		public string Name
		{
			get { return _name; }
			set { SetValue( ref _name, value ); }
		}

		string _pcKind;
		[DisplayName( "種別" )]
		public string PcKind => _pcKind;

		public TerminalInfoViewRecord( ShareSpaceInfoItem shareSpaceInfo, TerminalId terminalId )
		{
			ShareSpaceInfo = shareSpaceInfo;
			TerminalId = terminalId;
		}

		public void SetPcKind( bool isSameAdminPro, bool self )
		{
			var s = GetPcKind( isSameAdminPro, self );
			if ( SetValue( ref _pcKind, s ) )
				OnPropertyChanged( "PcKind" );
		}

		private static string GetPcKind( bool isSameAdminPro, bool self )
		{
			// The current terminal takes precedence over the management flag, so it is labelled as
			// itself even when it is also in the set.
			if ( self )
				return "自PC";
			if ( isSameAdminPro )
				return "同管理";
			return "別管理";
		}
	}
}
