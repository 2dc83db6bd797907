/*
 * Holds a database in memory and saves it to disk. Tables and value lists sit in lists indexed by
 * their id, and slot 0 holds a deleted placeholder that is returned for unknown ids. A standalone
 * database commits a transaction by giving it Age + 1 locally under the write lock. A shared
 * database uploads the transaction, retries after catching up to a newer server age through
 * DbAgeArbiter, and then applies the age the server returns. Edit locks are taken first in a
 * client LockManager; when shared, they are mirrored by server locks tracked in _serverLockNoDic.
 * DataStore does the file work: changes notify a delayed auto-save, Save writes the schema file
 * and changed tables, and Load rebuilds tables and value lists and passes RollForward to replay
 * logged transactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommonData;
using DataStructure.EditLock;
using DataStructure.Net;
using DataStructure.Serialization;
using DataStructure.Storing;
using DataStructure.UserControl;
using DataStructure.Util;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using UtilitiesLib.Threading;
using UtilitiesLib.Tasks;
using UtilitiesLib.Collections;
using DataStructure.Config;
using WebApiCommon;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.Impl.Simple
{
	internal class SimpleDatabase : IImplDatabase
	{
		private static readonly Logger Log = Logger.Get( nameof( SimpleDatabase ) );

		/// <summary>
		/// Base name of the schema file. Save writes it, Load reads it, and the data store's clean
		/// action deletes it when minPhase is above 0.
		/// </summary>
		private const string SchemaFileName = "defs";
		/// <summary>
		/// Marker owner id written by SaveForPack when owner info is removed. On Load it is not
		/// taken as the owner; it only raises a save request.
		/// </summary>
		private const string ReinitializeOwnerId = "-init-";

		private readonly SimpleFactory _factory;
		private readonly DataStore _dataStore;
		/// <summary>
		/// Placeholder table, deleted at construction and kept at index 0. GetRealTable returns it
		/// for id 0, out-of-range ids and null slots.
		/// </summary>
		private readonly SimpleTable _emptyTable;
		/// <summary>
		/// Placeholder value list, also deleted and kept at index 0. GetRealValueList returns it as
		/// the fallback.
		/// </summary>
		private readonly SimpleValueList _emptyValueList;
		/// <summary>
		/// Runs AutoSave once notified. It is notified on data store content updates, on data
		/// changes that are not time-only, and when the share setting age rises.
		/// </summary>
		private readonly DelayedActionThread _autoSaveThread;

		private readonly DbApiHelper _dbApiHelper;
		private readonly DbAgeArbiter _dbAgeArbiter;
		private readonly DbConnectionThread _connectionThread;

		/// <summary>
		/// BeginAccessLock takes Lock(true) and BeginWriteLock takes Lock(false). Applying commits
		/// and loading use the write form; checks, rewrite restores and saves use the access form.
		/// </summary>
		private readonly AccessLock _accessLock = new AccessLock();
		/// <summary>
		/// A table's position equals its id value. Entries may be null after SetCount grows the
		/// list, so readers filter nulls and deleted tables.
		/// </summary>
		private readonly FlexibleList<SimpleTable> _tableList = new FlexibleList<SimpleTable>();
		private readonly FlexibleList<SimpleValueList> _valueListList = new FlexibleList<SimpleValueList>();
		/// <summary>
		/// Every edit lock request is registered here first, and commits release the client lock
		/// numbers they hold here.
		/// </summary>
		private readonly LockManager _clientLockManager = new LockManager();
		private readonly SerialTaskRunner _lockingTaskRunner = new SerialTaskRunner();
		/// <summary>
		/// Serializes commits. Close also enters it so that it waits for a commit already running.
		/// </summary>
		private readonly SerialTaskRunner _committingTaskRunner = new SerialTaskRunner();
		/// <summary>
		/// Serializes SaveInternal. It is taken inside the access lock, so auto-save, Save, Pack
		/// and Load never write at the same time.
		/// </summary>
		private readonly object _saveLock = new object();
		/// <summary>
		/// Maps a client lock number to the server lock number for shared databases.
		/// ServerEditLockAsync fills it; commit, unlock and LostEditLock remove entries.
		/// </summary>
		private readonly Dictionary<EditLockNo, EditLockNo> _serverLockNoDic = new Dictionary<EditLockNo, EditLockNo>();

		/// <summary>
		/// Highest schema age seen. UpdateSchemaAge only raises it, and LoadInternal replaces it
		/// with the file's value.
		/// </summary>
		private long _allSchemaAge;
		/// <summary>
		/// Schema content from the last successful write. SaveInternal compares against it to skip
		/// rewriting an unchanged schema.
		/// </summary>
		private DbSchemaContent _lastSavedDbSchemaContent;
		/// <summary>
		/// Set by LostEditLock when a lost session actually released client locks.
		/// </summary>
		private bool _hasLostLock;

		/// <summary>
		/// Starting with an empty handler lets these events be raised without a null check. The
		/// events without one use ?.Invoke instead.
		/// </summary>
		public event EventHandler<DataChangedEventArg> DataChanged
			= ( a, b ) => { };
		public event EventHandler ShareSettingAgeChanged;
		public event EventHandler<SettingsChangedEventArgs> ShareSettingsChanged
			= ( a, b ) => { };
		public event EventHandler<DbInfoEventArg> InfoNotified;
		public event EventHandler<UserInfoEventArgs> UserInfoUpdated;
		public event EventHandler PermissionsUpdated;
		public event EventHandler SessionChanged
			= ( a, b ) => { };
		public event EventHandler<CustomDataEventArgs> CustomDataReceived
			= ( a, b ) => { };
		public event EventHandler<EventArgs> EditLockLost
			= ( a, b ) => { };
		public event EventHandler<DbErrorEventArg> ErrorOccurred
			= ( a, b ) => { };

		/// <summary>
		/// Standalone means no share id. ChangeToStandalone empties ShareDbId, which switches every
		/// commit, lock and binary-data path to the local branch.
		/// </summary>
		internal bool IsStandalone => ShareDbId.IsEmpty;

		internal DbAgeArbiter DbAgeArbiter => _dbAgeArbiter;

		#region IDatabase メンバ

		public DbCommon Common { get; }

		public long SessionId { get; }

		public VersionInfo AppVersion { get; set; }

		public DbId ShareDbId { get; private set; }

		public long ShareSettingAge { get; private set; }

		public string OwnerId { get; private set; }

		public string OwnerName { get; set; }

		public DataStructure.Config.Restriction Restriction { get; private set; }

		public long Age { get; private set; }

		public TableId[] TableIds => GetTableIds();

		public ValueListId[] ValueListIds => GetValueListIds();

		public AccessLock AccessLock => _accessLock;

		public bool IsClosed { get; private set; }

		public IShortTextFormatter ShortTextFormatter { get; set; }

		#endregion

		#region コンストラクタ
		/// <summary>
		/// SimpleDatabaseオブジェクトを生成します。
		/// </summary>
		public SimpleDatabase( SimpleFactory factory,
			DbId shareDbId, IDataSerializer serializer, Restriction restriction,
			string ownerId, DbApiHelper dbApiHelper, Action<string, Exception> writeErrorLogAction,
			UserControlDbInfoContent userControlDbInfo )
		{
			_factory = factory;
			_dataStore = CreateDataStore( serializer, writeErrorLogAction );
			_dbApiHelper = dbApiHelper;
			// The arbiter receives this instance before any connection thread exists, because
			// DbConnectionThread and the commit and lock paths share it.
			_dbAgeArbiter = new DbAgeArbiter( this );

			SessionId = 1;

			ShareDbId = shareDbId;
			OwnerId = ownerId;
			Restriction = restriction;

			// Without a helper, _connectionThread stays null. Connect and the server-side async
			// methods then cannot be used, so they are only valid for shared databases.
			if( dbApiHelper != null )
			{
				_connectionThread = new DbConnectionThread( this, dbApiHelper,
					_dbAgeArbiter );
				dbApiHelper.SessionDisconnected += DbApiHelperSessionDisconnected;
				dbApiHelper.SetDatabase( this );
			}
			// Common is built after the optional connection thread because it receives that
			// thread; it may receive null for both helper and thread.
			Common = new DbCommon( this, dbApiHelper, _connectionThread,
				writeErrorLogAction, userControlDbInfo );

			// The placeholder table is created normally and then deleted under the access lock.
			// Being added first, it occupies index 0, so real table ids start at 1.
			var emptyTable = (SimpleTable)CreateTable();
			using( BeginAccessLock() )
			{
				emptyTable.Delete( 0 );
			}
			_tableList.Add( emptyTable );
			_emptyTable = emptyTable;

			// The placeholder value list likewise takes index 0 of the value list list.
			var emptyList = new SimpleValueList( this );
			emptyList.Delete( 0 );
			_valueListList.Add( emptyList );
			_emptyValueList = emptyList;

			#region 自動保存関連

			// The delay is 10 × 60 = 600 seconds. Stopping waits up to 30 seconds.
			_autoSaveThread = new DelayedActionThread( AutoSave )
			{
				DelayTimeSec = 10 * 60,
				StopTimeoutSec = 30,
				DebugLogger = Log,
			};
			_dataStore.ContentUpdated += ( a, b ) => _autoSaveThread.Notify();

			#endregion
		}

		private static DataStore CreateDataStore(
			IDataSerializer serializer, Action<string, Exception> writeErrorLogAction )
		{
			var ds = new DataStore( serializer, writeErrorLogAction );
			// The clean action removes the schema file only when the data store reports a minimum
			// phase above 0.
			ds.CleanAction = minPhase =>
			{
				if( minPhase > 0 )
				{
					FileUtility.SafeDeleteFile( serializer.GetFilePath( SchemaFileName, null ) );
				}
			};
			return ds;
		}

		/// <summary>
		/// データファイルセットを操作したいというアクセスに対して、
		/// 操作するための抽象ストレージを提供します。
		/// </summary>
		/// <returns></returns>
		public DataStore GetDataStore()
		{
			return _dataStore;
		}
		#endregion
		#region UpdateShareSetting

		public void UpdateShareSetting( DbSettingsContent settings )
		{
			// Settings that are not newer are ignored. For example, with ShareSettingAge 5, an
			// incoming age 5 is dropped. Handlers receive a deferred action, so the age only
			// advances when they run it.
			if( settings.Age <= ShareSettingAge )
				return;
			var settingAgeUpdate = GetUpdateShareSettingAgeAction( settings.Age );
			ShareSettingsChanged( this, new SettingsChangedEventArgs( settings, settingAgeUpdate ) );
		}
		#endregion
		#region InvokeSessionChanged

		public void InvokeSessionChanged()
		{
			SessionChanged( this, EventArgs.Empty );
		}
		#endregion
		#region InvokeCustomDataReceived

		public void InvokeCustomDataReceived( string name, byte[] bytes, DbMessageInfo messageInfo )
		{
			CustomDataReceived( this, new CustomDataEventArgs( name, bytes, messageInfo ) );
		}
		#endregion
		#region HasShareSession

		public bool HasShareSession()
		{
			return _dbApiHelper != null && _dbApiHelper.HasSession();
		}
		#endregion
		#region Connect

		public void Connect( DbConnectionParam param )
		{
			// Valid only for a shared database: on a standalone one, _connectionThread is null.
			_connectionThread.Connect( param );
			_dbApiHelper.DbDownloading = param.Downloading;
		}
		#endregion

		#region SendCustomData
		public void SendCustomData<T>( string customEventName, T data ) where T : class
		{
			// Fire and forget: the caller is not told the result, and a server error is only
			// reported through ErrorOccurred.
			Func<Task> action = async () =>
			{
				var r = await _dbApiHelper.SendCustomDataAsync( customEventName, data );
				if( r.HasError )
					this.InvokeErrorOccurred( r );
			};
			Task.Run( async () => await action() );
		}
		#endregion

		public async Task< RetryableResult > SendShareSettingAsync( DbSettingContent setting, long shareSettingAge, long dbAge )
		{
			var ret = await _dbApiHelper.SendShareSettingAsync( setting, shareSettingAge, dbAge );
			if( ret.HasError )
			{
				// The error state is read as a retry flag, and null counts as no retry. On retry,
				// the database is caught up with the server instead of an error being raised;
				// either way the call returns an error result marked accordingly.
				bool shouldRetry = ret.GetErrorState<bool?>() ?? false;
				if( shouldRetry )
				{
					//最新の設定と一致するまで実行を継続する。
					await _connectionThread.CheckAndUpdateDbTask( long.MaxValue, false );
				}
				else
					this.InvokeErrorOccurred( ret );
				return RetryableResult.GetError( ret.Error, shouldRetry, true );
			}
			// On success the server returns the new setting age, handed back as a deferred update
			// action.
			long newSettingAge = ret.GetResult< long >();
			var settingAgeUpdate = GetUpdateShareSettingAgeAction( newSettingAge );
			return RetryableResult.GetOk( settingAgeUpdate );
		}

		private Action GetUpdateShareSettingAgeAction( long settingAge )
		{
			// The update only moves forward. If ShareSettingAge is already 7, an action for 6 or 7
			// does nothing; an action for 8 sets the age, raises ShareSettingAgeChanged and
			// schedules an auto-save.
			return () =>
			{
				if( ShareSettingAge >= settingAge )
					return;

				ShareSettingAge = settingAge;
				ShareSettingAgeChanged?.Invoke( this, EventArgs.Empty );
				_autoSaveThread.Notify();
			};
		}

		public async Task< bool > SetHistoryEnableAsync()
		{
			var r = await _dbApiHelper.SetHistoryEnableAsync();
			if( r.HasError )
			{
				this.InvokeErrorOccurred( r );
				return false;
			}
			return true;
		}

		#region 内部管理関係メソッド群

		private void SetOwnerId( string ownerId )
		{
			// The owner is kept when it is unchanged or when IsShare holds. Otherwise Restriction
			// is told before the new id is stored.
			if( OwnerId == ownerId || this.IsShare() )
				return;
			Restriction.OwnerChanged();
			OwnerId = ownerId;
		}

		#region GetAllSchemaAge

		internal void UpdateSchemaAge( long schemaAge )
		{
			// The age only rises: passing 3 when the stored value is 5 leaves it at 5.
			if( schemaAge > _allSchemaAge )
				_allSchemaAge = schemaAge;
		}

		#endregion
		#region GetAllSchemaAge
		/// <summary>
		/// スキーマ(定義)が更新された時の最新のAgeを返します。
		/// 実スキーマが入っているテーブルのAge範囲ではなく、
		/// 未設定のデフォルトスキーマも混在したテーブルのAge範囲になります。
		/// </summary>
		/// <returns></returns>
		public long GetAllSchemaAge()
		{
			return _allSchemaAge;
		}

		/// <summary>
		/// Calls to this method are removed in builds without the DEBUG symbol, and it returns at
		/// once while edit verification is suppressed.
		/// </summary>
		[System.Diagnostics.Conditional( "DEBUG" )]
		private void VerifyAllSchemaAge( long schemaAge )
		{
			if( DebugSetting.SuppressVerifyEdit )
				return;
		}

		[System.Diagnostics.Conditional( "DEBUG" )]
		private void VerifyGetAllSchemaAge()
		{
			if( DebugSetting.SuppressVerifyEdit )
				return;

			if( _tableList.Count == 0 )
				return;
			_tableList.Select( table => table == null ? 0 : table.GetSchemaAge() ).Max();
		}
		#endregion

		#endregion
		#region GetMaxTableId
		/// <summary>
		/// テーブルの最大IDを返します。
		/// </summary>
		/// <returns></returns>
		public int GetMaxTableId()
		{
			// Ids equal list positions, so the maximum counts deleted and null slots too. With
			// only the placeholder present, it returns 0.
			return _tableList.Count - 1;
		}
		#endregion
		#region GetTableIds
		/// <summary>
		/// テーブルのIDを、配列で返します。
		/// </summary>
		/// <returns></returns>
		private TableId[] GetTableIds()
		{
			return GetTables().Select( t => t.Id ).ToArray();
		}
		#endregion
		#region GetTables
		/// <summary>
		/// 削除されていないテーブルを返します。
		/// </summary>
		/// <returns></returns>
		private IEnumerable<SimpleTable> GetTables()
		{
			return _tableList.Where( t => t != null && !t.IsDeleted );
		}
		#endregion

		#region GetTable
		internal TableId GetNextTableId()
		{
			// The next id is the current count, e.g. 4 when slots 0 to 3 exist. Nothing is
			// reserved, so two calls before a table is stored return the same id.
			return new TableId( _tableList.Count );
		}

		internal SimpleTable GetRealTable( TableId tableId )
		{
			int id = tableId.Value;
			// Ids of 0 or below, ids past the end, and null slots all resolve to the deleted
			// placeholder. Callers never receive null.
			var table = id > 0 && id < _tableList.Count ?
				_tableList[ id ] : null;
			if( table == null )
			{
				table = _emptyTable;
			}

			return table;
		}

		/// <summary>
		/// 指定された識別子を持つテーブルを返します。
		/// (ない場合は空のテーブル)
		/// </summary>
		/// <param name="tableId"></param>
		/// <returns></returns>
		public ITable GetTable( TableId tableId )
		{
			return GetRealTable( tableId );
		}
		#endregion
		#region CreateTable
		/// <summary>
		/// 新しいテーブルを生成して返します。
		/// </summary>
		/// <returns></returns>
		public ITable CreateTable()
		{
			return new SimpleTable( this );
		}

		public ITable CreateTable( ITable table )
		{
			// The copied schema's age is forced to 0 before the table is built.
			var schemaContent = new SchemaContent( (IImplSchema)table.Schema );
			// データ側テーブル生成時は、重複しないという前提により Age は 0 とする。
			schemaContent.Age = 0;
			return new SimpleTable( this, null, schemaContent );
		}

		public IImplTable NewTable( TableHeaderContent content )
		{
			return new SimpleTable( this, content );
		}
		#endregion

		#region GetAllValueListAge
		public long GetAllValueListAge()
		{
			if( _valueListList.Count == 0 )
				return 0;
			// Null slots count as 0. The placeholder is included, so the result is at least its
			// age.
			return _valueListList.Max( list => list == null ? 0 : list.Age );
		}
		#endregion

		internal void SetTable( SimpleTable table )
		{
			// The list must already reach the id. LoadInternal calls SetCount before storing
			// tables.
			int id = table.Id.Value;
			_tableList[ id ] = table;
		}

		#region ValueList (取得系)

		/// <summary>
		/// 値リストの最大IDを返します。
		/// </summary>
		/// <returns></returns>
		public int GetMaxValueListId()
		{
			return _valueListList.Count - 1;
		}

		private ValueListId[] GetValueListIds()
		{
			return GetValueList().Select( v => v.Id ).ToArray();
		}
		#endregion
		#region GetValueList

		internal void AddValueList( ValueListData data, long age, ValueListId valueListId )
		{
			var valueList = new SimpleValueList( this );
			valueList.SetData( data, age );
			// An empty id appends the list with id = current count. An explicit id grows the list
			// to id + 1 and overwrites that slot; for example, id 5 with count 3 grows the count
			// to 6.
			if( valueListId.IsEmpty )
			{
				valueList.SetId( _valueListList.Count );
				_valueListList.Add( valueList );
			}
			else
			{
				int id = valueListId.Value;
				valueList.SetId( id );
				_valueListList.SetCount( id + 1, false );
				_valueListList[ id ] = valueList;
			}
		}

		private IEnumerable<SimpleValueList> GetValueList()
		{
			return _valueListList.Where( v => v != null && !v.IsDeleted );
		}

		internal SimpleValueList GetRealValueList( ValueListId valueListId )
		{
			int id = valueListId.Value;
			// Same fallback as GetRealTable: invalid ids and null slots yield the deleted
			// placeholder.
			var list = id > 0 && id < _valueListList.Count ?
				_valueListList[ id ] : null;
			if( list == null )
			{
				list = _emptyValueList;
			}
			return list;
		}

		public IValueList GetValueList( ValueListId valueListId )
		{
			return GetRealValueList( valueListId );
		}
		#endregion

		#region CreateTransaction
		/// <summary>
		/// トランザクションを生成します。
		/// </summary>
		/// <returns></returns>
		public ITransaction CreateTransaction()
		{
			return new SimpleTransaction( this );
		}
		#endregion

		public IDisposable BeginAccessLock()
		{
			return _accessLock.Lock( true );
		}

		public IDisposable BeginWriteLock()
		{
			return _accessLock.Lock( false );
		}

		private IDisposable BeginLockingTask()
		{
			return _lockingTaskRunner.Begin();
		}

		private IDisposable BeginCommittingTask()
		{
			return _committingTaskRunner.Begin();
		}

		public void InvokeDataChanged( long newAge, bool timeChangeOnly = false )
		{
			// When Common suppresses notifications, neither the event nor the auto-save
			// notification happens.
			if( Common.IsSuppressDataChanged() )
				return;

			DataChanged( this, new DataChangedEventArg( newAge ) );
			// Time-only changes raise DataChanged but do not schedule an auto-save.
			if( !timeChangeOnly )
			{
				_autoSaveThread.Notify();
			}
		}

		public void InvokeErrorOccurred( string msg, bool isFatal,
			bool isDbDeleted = false, bool isRestoration = false, DbResponseOption responseOption = null )
		{
			ErrorOccurred( this, new DbErrorEventArg( msg, isFatal, isDbDeleted, isRestoration, responseOption ) );
		}

		public void InvokeInfoNotified( DbInfoEventArg arg )
		{
			InfoNotified?.Invoke( this, arg );
		}

		public void InvokeUserInfoUpdated( UserInfoResult userInfo )
		{
			UserInfoUpdated?.Invoke( this, new UserInfoEventArgs( userInfo ) );
		}

		public void InvokePermissionsUpdated()
		{
			PermissionsUpdated?.Invoke( this, EventArgs.Empty );
		}

		#region CommitAsync

		[System.Diagnostics.Conditional( "DEBUG" )]
		private void VerifyNecessaryLock( ITransaction transaction )
		{
		}

		/// <summary>
		/// 指定されたトランザクションをコミットします。
		/// 操作主と監視対象が異なる実装では競合エラーが発生する場合があります。
		/// 操作主が開始したトランザクションは失敗します。
		/// 監視対象が開始したトランザクションは操作主が成功させようとしますが、
		/// 失敗する可能性が十分にあります。
		/// </summary>
		/// <param name="transaction"></param>
		/// <returns></returns>
		public Task<long> CommitAsync( ITransaction transaction )
		{
			// A closed database returns -1 without running the commit and without releasing the
			// transaction's client locks.
			if( this.IsClosed )
				return Task.FromResult(-1L);

			SimpleTransaction realTransaction = transaction as SimpleTransaction;
			return Task.Run( async () =>
			{
				long newAge;
				// Holding the committing runner makes commits run one at a time and lets Close
				// wait for this one.
				using( this.BeginCommittingTask() )
				{
					// Lock numbers are read before the try so that the finally block releases them
					// on every outcome, success included.
					var clientLockNos = transaction.GetLockNos();
					try
					{
						// A one-shot requested delay wins over the general DbActionDelay; the
						// delay only applies when the result is above 0.
						int requestDelay = DebugSetting.GetAndClearRequestToDelayCommitMs();
						if( requestDelay <= 0 )
						{
							requestDelay = DebugSetting.DbActionDelay;
						}
						if( requestDelay > 0 )
						{
							Thread.Sleep( requestDelay );
						}

						if( !this.Restriction.CanUpdateData )
						{
							transaction.CommitErrorMessage = "データを変更出来ません。";
							return -1;
						}

						// A forced failure undoes the transaction's rewrites under the access lock
						// and clears the one-shot flag.
						if( DebugSetting.RequestToFailNextCommit )
						{
							using( this.BeginAccessLock() )
							{
								transaction.RestoreRewrite();
							}
							DebugSetting.RequestToFailNextCommit = false;
							transaction.CommitErrorMessage = "デバッグ機能で強制コミットエラー";
							return -1;
						}

						newAge = await this.CommitInternal( realTransaction );
					}
					catch( IOException )
					{
						transaction.CommitErrorMessage = "データベースに保存出来ません。";
						this.InvokeErrorOccurred(
							"続行不可能なエラーです。",
							true, false, false, null
						);
						return -1;
					}
					finally
					{
						foreach( var clientLockNo in clientLockNos )
						{
							_clientLockManager.Unlock( clientLockNo );
						}
					}
				}
				// DataChanged is raised after the committing runner is released, and only for a
				// non-negative age.
				if( newAge >= 0 )
					this.InvokeDataChanged( newAge, false );
				return newAge;
			} );
		}

		private async Task<long> CommitInternal( SimpleTransaction realTransaction )
		{
			long newAge;
			if( this.IsStandalone )
			{
				using( this.BeginWriteLock() )
				{
					if( !this.CheckTransactionForCommit( realTransaction ) )
					{
						return -1;
					}

					// The standalone age is one above the current one, e.g. Age 41 gives 42. The
					// log entry is written before the in-memory apply, and RollForward replays
					// such entries on load.
					newAge = this.Age + 1;
					realTransaction.AssignData( newAge,
						addedId: null, committer: null
					);
					this.WriteTransactionLog( realTransaction, newAge );
					this.ApplyTransaction( realTransaction, newAge );
				}
			}
			else
			{
				var clientLockNos = realTransaction.GetLockNos();
				// Only client locks that have a server mapping contribute server numbers.
				var serverLockNos = this.GetServerLockNos( clientLockNos );
				using( _dbAgeArbiter.Begin() )
				{
					newAge = await this.ServerCommitInternal( serverLockNos, realTransaction );
				}
				// Mappings are dropped after the attempt whatever its result. ServerCommitInternal
				// releases server locks itself only when the commit never got a final response.
				foreach( var clientLockNo in clientLockNos )
				{
					_serverLockNoDic.Remove( clientLockNo );
				}
			}
			return newAge;
		}

		private async Task<long> ServerCommitInternal(
			EditLockNo[] serverLockNos, SimpleTransaction realTransaction )
		{
			CommittingData committingData = null;
			bool? success = null;
			try
			{
				CommitResponse response;
				while( true )
				{
					// Ages are read before the check and upload so that the server can tell
					// whether this client is behind. committingData from an earlier pass is passed
					// back to the upload on each retry.
					var age = this.Age;
					var shareSettingAge = this.ShareSettingAge;

					if( !this.CheckTransactionForCommit( realTransaction, true ) )
					{
						return -1;
					}
					committingData = await _dbApiHelper.UploadTransactionAsync( realTransaction, committingData );
					if( committingData == null )
						return -1;

					response = await _dbApiHelper.CommitAsync(
						age, shareSettingAge, serverLockNos, committingData );
					if( !CheckResponse( response, realTransaction ) )
					{
						return -1;
					}
					// When the server reports a newer age, the loop waits until the local database
					// reaches it and tries again. If that age cannot be reached, it returns -1.
					if( response.ShouldUpdate )
					{
						if( !_dbAgeArbiter.WaitForAge( response.UpdatedServerAge ) )
						{
							return -1;
						}
						continue;
					}
					break;
				}
				var newAge = response.NewAge;
				// success stays null if the method leaves before a final response arrives: check
				// failure, failed upload, error response, failed wait or an exception. It is false
				// for a negative server age and true once applied.
				success = newAge >= 0;
				if( newAge < 0 )
				{
					return newAge;
				}

				using( this.BeginWriteLock() )
				{
					realTransaction.AssignData( newAge,
						addedId: response.AddedId, committer: response.Committer
					);
					this.WriteTransactionLog( realTransaction, newAge );
					this.NetApplyTransaction( realTransaction, newAge );
				}
				return newAge;
			}
			finally
			{
				// Any outcome other than success undoes the rewrites. Only the null case also
				// deletes the uploaded file and releases the server locks; a negative server age
				// skips both.
				if( success != true )
				{
					using( this.BeginAccessLock() )
					{
						realTransaction.RestoreRewrite();
					}
					if( success == null )
					{
						await _dbApiHelper.SafeDeleteUploadedFile( committingData?.FileName );
						await _dbApiHelper.EditUnlockAsync( serverLockNos );
					}
				}
			}
		}

		/// <param name="context">1回の処理内からロックされていないデータの内容を取り出した場合に同一内容を返すために使用します。</param>
		public void NetApplyTransaction( ITransaction transaction, long newAge, SharedContext context = null )
		{
			SimpleTransaction realTransaction = transaction as SimpleTransaction;
			this.ApplyTransaction( realTransaction, newAge, context );
			// Reporting the reached age lets waiters in DbAgeArbiter.WaitForAge continue.
			_dbAgeArbiter.AgeUpdated( newAge );
		}

		private void ApplyTransaction(
			SimpleTransaction realTransaction, long newAge, SharedContext context = null )
		{
			// The transaction is applied before Age moves, and the calculation status manager is
			// told last.
			realTransaction.Apply( newAge, context );
			this.Age = newAge;
			Common.CalculationStatusManager.AgeUpdated();
		}

		private static bool CheckResponse( DbResponse response, ITransaction transaction )
		{
			// No response at all is treated as a communication error. An error response copies
			// both the message and its option onto the transaction.
			if( response == null )
			{
				transaction.CommitErrorMessage = "通信エラーです。しばらくしてからやり直して下さい。";
				return false;
			}
			if( response.HasError )
			{
				transaction.CommitErrorMessage = response.Error;
				transaction.ResponseOption = response.Option;
				return false;
			}
			return true;
		}

		/// <summary>
		/// トランザクションを事前検査します。
		/// </summary>
		/// <param name="transaction"></param>
		/// <param name="withAccessLock"></param>
		/// <returns></returns>
		private bool CheckTransactionForCommit( ITransaction transaction, bool withAccessLock = false )
		{
			try
			{
				// The server path is not holding the write lock, so it checks under the access
				// lock. The standalone path is already inside BeginWriteLock.
				if( withAccessLock )
				{
					using( this.BeginAccessLock() )
					{
						transaction.Check( TransactionCheckType.RealRewriteAndCheck );
					}
				}
				else
				{
					transaction.Check( TransactionCheckType.RealRewriteAndCheck );
				}
			}
			catch( DataStructureException exception )
			{
				transaction.CommitErrorMessage = exception.Message;
				return false;
			}

			return true;
		}
		#endregion

		#region EditLockAsync
		/// <summary>
		/// サーバー側へのロックはクライアント情報を抽象化しているのでサーバー側パラメータは指定されない。
		/// </summary>
		/// <param name="lockInfo"></param>
		/// <returns></returns>
		public Task<LockResult> EditLockAsync( LockInfo lockInfo )
		{
			// This returns null rather than a task, both here and when the client lock fails, so
			// callers must test for null.
			if( !this.Restriction.CanUpdateData )
				return null;

			var clientResult = _clientLockManager.Lock( lockInfo );
			if( !clientResult.IsSuccess )
				return null;

			// The one-shot delay is read and cleared before the forced-failure check, so a forced
			// failure consumes it too.
			int delayMs = DebugSetting.GetAndClearRequestToDelayEditLockMs();

			if( DebugSetting.RequestToFailNextEditLock )
			{
				DebugSetting.RequestToFailNextEditLock = false;
				_clientLockManager.Unlock( clientResult.LockNo );
				return CreateTask( LockResult.Error( "デバッグ機能で強制ロックエラー" ), delayMs );
			}

			if( this.IsStandalone )
			{
				// Standalone: the client lock is the whole result, returned after any delay.
				return CreateTask( clientResult, delayMs );
			}
			else
			{
				return Task.Run( async () =>
				{
					// Shared lock requests run one at a time through the locking runner.
					using( this.BeginLockingTask() )
					{
						if( delayMs > 0 )
						{
							await Task.Delay( delayMs );
						}
						return await this.ServerEditLockAsync( lockInfo, clientResult );
					}
				} );
			}
		}

		private async Task<LockResult> ServerEditLockAsync(
			LockInfo lockInfo, LockResult clientResult )
		{
			LockResult result;
			while( true )
			{
				var age = this.Age;
				var shareSettingAge = this.ShareSettingAge;
				using( this.BeginAccessLock() )
				{
					if( !lockInfo.CheckTargetAge( this ) )
					{
						result = LockResult.Error( "対象のデータは既に更新されています。再度更新して下さい。" );
						break;
					}
				}
				result = await _dbApiHelper.EditLockAsync(
					age, shareSettingAge, lockInfo );
				if( !result.SouldUpdate )
				{
					break;
				}
				using( _dbAgeArbiter.Begin() )
				{
					if( !_dbAgeArbiter.WaitForAge( result.UpdatedServerAge ) )
					{
						result = LockResult.Error( "最新のデータベースに更新出来ません。" );
						break;
					}
				}
			}

			if( result.IsSuccess )
			{
				// On success the server number is recorded under the client number, and the caller
				// gets the client result, so later unlocks and commits use the client number.
				_serverLockNoDic[ clientResult.LockNo ] = result.LockNo;

				return clientResult;
			}
			// On failure the client lock is released, so no client lock outlives a refused server
			// lock.
			_clientLockManager.Unlock( clientResult.LockNo );
			return result;
		}

		private EditLockNo[] GetServerLockNos( EditLockNo[] clientLockNos )
		{
			// The output follows the client order and skips numbers without a mapping, so it may
			// be shorter than the input.
			var serverLockNos = new List<EditLockNo>();
			foreach( var clientLockNo in clientLockNos )
			{
				EditLockNo serverLockNo;
				if( _serverLockNoDic.TryGetValue( clientLockNo, out serverLockNo ) )
				{
					serverLockNos.Add( serverLockNo );
				}
			}
			return serverLockNos.ToArray();
		}
		#endregion
		#region EditUnlockAsync
		public async Task EditUnlockAsync( EditLockNo lockNo )
		{
			EditLockNo serverLockNo;
			// A shared lock is released on the server before its mapping and client lock are
			// dropped. A standalone lock only touches the client manager.
			if( !this.IsStandalone && _serverLockNoDic.TryGetValue( lockNo, out serverLockNo ) )
			{
				await _dbApiHelper.EditUnlockAsync( new[] { serverLockNo } );
				_serverLockNoDic.Remove( lockNo );
			}
			_clientLockManager.Unlock( lockNo );
		}
		#endregion
		#region EditLockExists
		public bool EditLockExists( EditLockNo editLockNo )
		{
			return _clientLockManager.LockExists( editLockNo );
		}
		#endregion

		private void DbApiHelperSessionDisconnected( object sender, EventArgs e )
		{
			this.LostEditLock();
		}

		public void LostEditLock()
		{
			if( !this.IsStandalone )
			{
				// All server mappings go at once, because a lost session leaves none of them
				// valid.
				_serverLockNoDic.Clear();
			}
			var lostLockConnIdSet = new HashSet<long>();
			//変更しているClientLockが一つでもあったら
			//_hasLostLockフラグはONにする。
			if( _clientLockManager.UnlockDeadSessions( lostLockConnIdSet ).Length > 0 )
			{
				_hasLostLock = true;
				Task.Run( () =>
				{
					EditLockLost( this, EventArgs.Empty );
					this.InvokeErrorOccurred(
						"DB接続が切断し、編集状態がリセットされました。", false, false, false, null );
				} );
			}
		}

		private static Task<T> CreateTask<T>( T result, int delay )
		{
			// A delay of 0 or below falls back to DbActionDelay. A positive delay blocks a pool
			// thread with Thread.Sleep; otherwise a completed task is returned.
			if( delay <= 0 )
			{
				delay = DebugSetting.DbActionDelay;
			}
			if( delay > 0 )
			{
				//TestとかのNetモードの場合
				return Task.Run( () =>
				{
					Thread.Sleep( delay);
					return result;
				} );
			}
			else
			{
				return Task.FromResult( result );
			}
		}

		public async Task<long> AddBinaryDataAsync( string categoryName, byte[] bytes )
		{
			try
			{
				long id;
				// A standalone database gets the id from Common, a shared one from the server.
				// Either way the bytes are then stored locally under that id.
				if( this.IsStandalone )
				{
					id = this.Common.GetBinaryDataId( categoryName );
				}
				else
				{
					id = await _dbApiHelper.AddBinaryDataAsync( categoryName, bytes );
				}
				_dataStore.AddBinaryData( categoryName, id, bytes );
				return id;
			}
			catch( IOException exception )
			{
				// File errors come out as SerializationException with the original as inner
				// exception.
				throw new SerializationException( exception.Message, exception );
			}
			catch( UnauthorizedAccessException exception )
			{
				throw new SerializationException( exception.Message, exception );
			}
		}

		public async Task< byte[] > GetBinaryDataAsync( string categoryName, long id )
		{
			try
			{
				// The local store is tried first. Standalone returns its result even when null,
				// while shared falls back to the server and caches non-null bytes.
				var bytes = _dataStore.GetBinaryData( categoryName, id );
				if( this.IsStandalone || bytes != null )
				{
					return bytes;
				}
				bytes = await _dbApiHelper.GetBinaryDataAsync( categoryName, id );
				if( bytes != null )
				{
					_dataStore.AddBinaryData( categoryName, id, bytes );
				}
				return bytes;
			}
			catch( IOException exception )
			{
				throw new SerializationException( exception.Message, exception );
			}
			catch( UnauthorizedAccessException exception )
			{
				throw new SerializationException( exception.Message, exception );
			}
		}

		/// <summary>
		/// 足りない情報を補って、完全なスタンドアロンDBとする。
		/// (共有可能Dbからスタンドアロンに移行する場合)
		/// </summary>
		public void ChangeToStandalone()
		{
			ShareDbId = DbId.Empty;
			this.Common.ChangeToStandalone();
		}

		/// <summary>
		/// 自動保存関係を行います。
		/// </summary>
		private void AutoSave()
		{
			try
			{
				// Auto-save never forces, and only SerializingException is logged here.
				this.Save( forced: false );
			}
			catch( SerializingException exception )
			{
				this.WriteErrorLog( "AutoSave error", exception );
			}
		}

		#region Save
		/// <summary>
		/// データベースを保存します。
		/// </summary>
		/// <exception cref="SerializingException">保存に失敗しました。</exception>
		public void Save( bool forced )
		{
			// Public saves always clean up old files.
			this.Save( forced, cleanup: true );
		}

		private void Save( bool forced, bool cleanup )
		{
			// A requested forced failure throws before any lock or file work and clears the flag.
			if( DebugSetting.RequestToFailNextSave )
			{
				DebugSetting.RequestToFailNextSave = false;
				throw new SerializingException( "Save失敗要求" );
			}
			try
			{
				this.SaveInternal( forced, cleanup );
			}
			catch( UnauthorizedAccessException exception )
			{
				throw new SerializingException( "Save失敗", exception );
			}
			catch( IOException exception )
			{
				throw new SerializingException( "Saveエラー", exception );
			}
		}

		public async Task Pack( PackArgs args )
		{
			try
			{
				// The pack saves with both force and cleanup first, so the packed files reflect
				// the current state.
				this.Save( true, true );
				var helper = new PackingHelper();
				await helper.Pack( this, _dataStore.BaseDir, args );
			}
			catch( Exception exception ) when( exception is SerializingException
				|| exception is IOException || exception is UnauthorizedAccessException )
			{
				throw new PackingException( "Pack error",
					"DB梱包ファイルの作成に失敗しました。", exception );
			}
		}

		public void SaveForPack( bool removeOwnerInfo )
		{
			// Removing owner info changes the live OwnerId and OwnerName too, not only what is
			// written.
			if( removeOwnerInfo )
			{
				OwnerId = ReinitializeOwnerId;
				OwnerName = null;
			}
			try
			{
				this.SaveInternal( true, false );
				// クリーンアップは最後に行う。 MinDbAge が情報削除前の値になると困るため。
				_dataStore.CleanupAllOldFiles();
			}
			catch( UnauthorizedAccessException exception )
			{
				throw new SerializingException( "SaveForPack失敗", exception );
			}
			catch( IOException exception )
			{
				throw new SerializingException( "SaveForPackエラー", exception );
			}
		}

		private void SaveInternal( bool forced, bool cleanup )
		{
			// Locks are taken in a fixed order, access lock first and then _saveLock, on every
			// save path.
			using( this.BeginAccessLock() )
			{
				lock( _saveLock )
				{
					using( var writer = _dataStore.BeginCompletePhase( this, forced, cleanup ) )
					{
						// When saving is not allowed and not forced, nothing is written, but the
						// phase is still completed.
						bool canSave = forced || Restriction.CanUpdateData;
						long savedAge = writer.SavedDbAge;
						if( canSave )
						{
							var dbSchemaContent = new DbSchemaContent( this );
							// The schema is rewritten when the saved age is older, when forced, or
							// when its JSON form differs from the last written one. For example,
							// savedAge 10 with Age 12 rewrites it, and tables with Age 11 or 12
							// are saved while a table at 9 is skipped.
							if( savedAge < Age || forced || !JsonUtility.SerializingCompare( dbSchemaContent, _lastSavedDbSchemaContent ) )
							{
								//変更があったので書き込んだ後に_lastSavedDbSchemaContentを書き換える。
								if( !writer.WriteDbSchemata( SchemaFileName, dbSchemaContent, true ) )
									return;
								foreach( var table in this.GetTables() )
								{
									if( savedAge < table.Age || forced )
									{
										SimpleFileFormatOption fileFormatOption = GetFileFormatOption( Age, table );
										table.SaveRecords( writer, fileFormatOption );
									}
								}
								_lastSavedDbSchemaContent = dbSchemaContent;
							}
						}
						writer.Complete();
					}
				}
			}
		}

		#endregion
		#region Load

		/// <summary>
		/// データベースをファイルから読み込みます。
		/// </summary>
		/// <exception cref="SerializingException">読み込みに失敗しました。</exception>
		public bool Load( Func<VersionInfo, VersionInfo> checkVersionFunc )
		{
			try
			{
				// The data store drives the load with LoadInternal and RollForward. A forced save
				// without cleanup runs after the load completes, and a false result marks the
				// database closed.
				bool ret = _dataStore.Load( this,
					args => LoadInternal( checkVersionFunc, args ),
					RollForward, () =>
					{
						//Loadが完了した後に呼ばれる
						this.SaveInternal( true, false );
					} );
				if( !ret )
				{
					this.IsClosed = true;
				}
				return ret;
			}
			catch( UnauthorizedAccessException exception )
			{
				// Any file error during load also leaves the database closed.
				this.IsClosed = true;
				throw new SerializingException( "Load失敗", exception );
			}
			catch( IOException exception )
			{
				this.IsClosed = true;
				throw new SerializingException( "Loadエラー", exception );
			}
		}

		private void RollForward( LogItemContent logItem )
		{
			// The age comes from the log entry's name; entries whose age is 0 or below are
			// skipped.
			long age = logItem.NamePrefix.ParseTransactionLogName();
			if( age <= 0 )
				return;
			using( var reader = DbStream.GetCommittedTransactionReader( logItem.Bytes ) )
			{
				this.ApplyTransactionBinary( age, reader );
			}
		}

		/// <summary>
		/// ログを用いたロールフォワードにて使用するメソッドです。
		/// ログファイル内に記録されているトランザクションを適用します。
		/// </summary>
		/// <param name="age"></param>
		/// <param name="reader"></param>
		public void ApplyTransactionBinary( long age, BinaryReader reader )
		{
			using( this.BeginWriteLock() )
			{
				using( DebugSetting.BeginToSuppressVerifyEdit() )
				{
					// Each replayed transaction gets its own SharedContext and is applied under
					// the write lock with edit verification suppressed.
					var transaction = CreateTransaction();
					var context = new SharedContext();
					transaction.ReadContent( reader, context );
					this.ApplyTransaction( transaction as SimpleTransaction, age, context );
				}
			}
		}

		private bool LoadInternal(
			Func<VersionInfo, VersionInfo> checkVersionFunc, DataStore.LoadArgs args )
		{
			var dbSchemaContent = _dataStore.ReadDbSchemata( SchemaFileName );
			// The schema must exist, its Age must not be negative, and its Age must be at least
			// AllSchemaAge.
			SerializingException.Check( dbSchemaContent != null, "DbSchemaContent がない。" );
			SerializingException.Check( dbSchemaContent.Age >= 0, "DB Age が不正：" + dbSchemaContent.Age );
			SerializingException.Check( dbSchemaContent.Age >= dbSchemaContent.AllSchemaAge, "DB AllSchemaAge が不正：" + dbSchemaContent.AllSchemaAge );

			var appVerInfo = dbSchemaContent.GetAppVersion();
			if( checkVersionFunc != null)
			{
				// A null from the version callback cancels the load, and Load then marks the
				// database closed. A running app older than the file only logs a warning.
				var runningAppVerInfo = checkVersionFunc( appVerInfo );
				if( runningAppVerInfo == null )
				{
					return false;
				}
				if( runningAppVerInfo.IsLessThan( appVerInfo ) )
				{
					Common.WriteErrorLog( string.Format( "warning: older App({0}) < DB({1})",
						runningAppVerInfo, appVerInfo ), null );
				}
			}

			using( this.BeginWriteLock() )
			{
				// Loading is only allowed into a database that has not advanced, with Age 0.
				SerializingException.Check( this.Age == 0, "更新した DB に対する Load は不可。" );
				{
					using( DebugSetting.BeginToSuppressVerifyEdit() )
					{
						var sharedContext = new SharedContext();
						dbSchemaContent.SetContext( sharedContext );

						this.AppVersion = appVerInfo;
						var autoNumber = dbSchemaContent.AutoNumber;
						// The file's share id must equal this instance's. In particular, a
						// standalone instance with id 0 refuses a file that has a share id.
						SerializingException.Check( ShareDbId.Value != 0 || dbSchemaContent.ShareDbId == 0,
							string.Format( "standalone起動化 ({0})", dbSchemaContent.ShareDbId ) );
						SerializingException.Check( ShareDbId.Value == dbSchemaContent.ShareDbId,
							string.Format( "ShareDbId 不整合 ({0}:{1})", ShareDbId.Value, dbSchemaContent.ShareDbId ) );

						if( dbSchemaContent.OwnerId == ReinitializeOwnerId )
						{
							args.SaveRequest = true;
						}
						else
						{
							SetOwnerId( dbSchemaContent.OwnerId );
							OwnerName = dbSchemaContent.OwnerName;
						}

						// Both lists are sized to max id + 1 before entries are placed by id, and
						// ids missing from the file stay as empty slots.
						_tableList.SetCount( dbSchemaContent.MaxTableId + 1, false );
						foreach( var tableSchemaContent in dbSchemaContent.Tables )
						{
							var table = new SimpleTable( this, tableSchemaContent );
							SetTable( table );
						}
						// Actions recorded in the shared context run only after every table
						// exists.
						sharedContext.PerformActions( this );
						_valueListList.SetCount( dbSchemaContent.MaxValueListId + 1, false );
						foreach( var valueListContent in dbSchemaContent.ValueLists )
						{
							var valueList = new SimpleValueList( this, valueListContent );
							_valueListList[ valueList.Id.Value ] = valueList;
						}
						if( autoNumber != null )
						{
							Common.SetAutoNumber( autoNumber );
						}
						if( this.IsStandalone )
						{
							Common.SetUniqueProperties( dbSchemaContent.UniqueProperties );
						}
						//これで CompleteName, 及び、 values のファイルを読み込む

						//このTable情報を読み込む時点では、どのTptableにも属さないNormalRecordSetオブジェクトが生成される。
						//スキーマ情報を登録して(_tableList)、ObjectLinkが解決された後に
						//各patternTable, recordTableで、それぞれ正しいRecordSetオブジェクトをbindし直す。
						//(Unregistered時と逆の操作。)
						foreach( var table in this.GetTables() )
						{
							SimpleFileFormatOption newest = GetFileFormatOption( dbSchemaContent.Age, table );
							var fileFormatOption = table.LoadRecords( this._dataStore, this.Common );
							// A table stored in an older format than the one computed for the
							// file's Age requests a save after load.
							if( fileFormatOption != null && !fileFormatOption.Equals( newest ) )
							{
								args.SaveRequest = true;
							}
						}
						foreach( var table in this.GetTables() )
						{
							// Registered runs only after all tables have loaded their records.
							table.Registered();
						}
						// Any schema age collected while tables were built must not exceed the
						// file's value, which then replaces it.
						SerializingException.Check( _allSchemaAge <= dbSchemaContent.AllSchemaAge, "AllSchemaAge が矛盾。" );
						_allSchemaAge = dbSchemaContent.AllSchemaAge;
						this.Age = dbSchemaContent.Age;
						this.ShareSettingAge = dbSchemaContent.ShareSettingAge;
						SerializingException.Check( _allSchemaAge <= Age, "DB の Age が矛盾。" );
					}
				}
			}
			return true;
		}
		#endregion
		#region Close

		private SimpleFileFormatOption GetFileFormatOption( long dbAge, IImplTable table )
		{
			// The option depends on whether Common reports editor values at the given database
			// age, plus the table.
			return new SimpleFileFormatOption( this.Common.HasEditorValue( dbAge ), table );
		}

		public void Close( bool cleanup = true )
		{
			// IsClosed is set first, so new commits return -1. Entering and leaving the committing
			// runner on a pool thread waits for a commit already in progress.
			if( this.IsClosed )
				return;
			this.IsClosed = true;
			Task.Run( () =>
			{
				//実行中のトランザクションの完了を待つ
				using( this.BeginCommittingTask() )
				{
				}
			} ).Wait();
			if( !this.IsStandalone )
			{
				//後からのスレッド終了だとログインしたままになるのでここで実行する。
				_connectionThread.Disconnect();
			}
			// The auto-save thread is stopped with its last action run, and then a non-forced save
			// follows.
			_autoSaveThread.Stop( executeLastAction: true );
			this.Save( false, cleanup );
		}

		public void Abort()
		{
			try
			{
				// Abort does not save or wait for commits, and it swallows any exception.
				if( this.IsClosed )
					return;
				this.IsClosed = true;
				if( !this.IsStandalone )
				{
					_connectionThread?.Disconnect( true );
				}
				_dataStore?.Abort();

			}
			catch( Exception )
			{
				//デバッグ例外の表示が煩わしかった。
			}
		}
		#endregion
		#region GetLockManager

		public ILockManager GetLockManager()
		{
			return _clientLockManager;
		}

		#endregion
	}
}
