/*
 * Extension methods on IDatabase that build edit lock requests, create and commit transactions,
 * replay serialized transaction bytes, look up tables and value lists, enforce size limits, finish
 * loading, write transaction logs and produce object dumps. Most helpers reach implementation
 * state through GetImplDatabase, which casts to IImplDatabase or throws ArgumentException, and
 * then through its shared DbCommon. Load completion is the pivot: CompleteLoad sets
 * IsLoadCompleted, optionally converts calculation formulas, then runs SchemaChangePostProcessing,
 * which does nothing until that flag is set. Transaction logs are named db_age_N by age, and
 * ParseTransactionLogName reads the age back from such a name.
 */
using CommonData;
using DataStructure.AutoNumber;
using DataStructure.Calculation;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Impl;
using DataStructure.Net;
using DataStructure.Permissions;
using DataStructure.Serialization;
using DataStructure.Storing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UtilitiesLib.Basic;
using WebApiCommon;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;

namespace DataStructure
{
	//--------------------------------------------------------------------------------

	public static class DatabaseExtensions
	{
		//----------------------------------------
		// EditLock

		public static Task<LockResult> EditLockAsync( this IDatabase db )
		{
			// Each EditLockAsync overload builds a LockInfo for its scope (whole database, one or
			// more tables, value lists or records) and hands it to the database's own
			// EditLockAsync; the task is returned without being awaited here.
			var lockInfo = LockInfo.CreateForDb( db );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, TableId tableId )
		{
			var lockInfo = LockInfo.CreateForTable( db, tableId );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, IEnumerable<TableId> tableIds )
		{
			var lockInfo = LockInfo.CreateForTables( db, tableIds );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, ValueListId valueListId )
		{
			var lockInfo = LockInfo.CreateForValueList( db, valueListId );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, IEnumerable<ValueListId> valueListIds )
		{
			var lockInfo = LockInfo.CreateForValueLists( db, valueListIds );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, TableId tableId, RecordId recordId )
		{
			var lockInfo = LockInfo.CreateForRecord( db, tableId, recordId );
			return db.EditLockAsync( lockInfo );
		}
		public static Task<LockResult> EditLockAsync( this IDatabase db, TableId tableId, IEnumerable<RecordId> recordIds )
		{
			var lockInfo = LockInfo.CreateForRecords( db, tableId, recordIds );
			return db.EditLockAsync( lockInfo );
		}

		//----------------------------------------
		// Transaction

		public static ITransaction CreateTransaction( this IDatabase db, EditLockNo lockNo )
		{
			// The edit lock number is attached to the new transaction before it is returned, so
			// the caller gets a transaction already bound to that lock.
			var transaction = db.CreateTransaction();
			transaction.AddLockNo( lockNo );
			return transaction;
		}
		public static long Commit( this IDatabase db, ITransaction transaction )
		{
			// Blocks the calling thread until CommitAsync completes; a failed commit surfaces from
			// Wait as an AggregateException, otherwise the long result of the commit is returned.
			var task = db.CommitAsync( transaction );
			task.Wait();
			return task.Result;
		}
		internal static LockInfo GetLockInfo( this IDatabase db, EditLockNo lockNo )
		{
			return db.GetLockManager().GetLockInfo( lockNo );
		}

		/// <summary>
		/// 指定したバイト列を変更データとして解釈し、データベースに適用します。
		/// </summary>
		public static void ApplyTransactionData( this IDatabase db, long age, TransactionData data )
		{
			// Throws ArgumentException when db is not an IImplDatabase; the reader is disposed
			// once ApplyTransactionBinary has consumed it under the given age.
			var implDb = db.GetImplDatabase();
			using( var reader = data.GetDataReader( db ) )
			{
				implDb.ApplyTransactionBinary( age, reader );
			}
		}

		/// <summary>
		/// 指定したバイト列を変更データとして解釈し、切り離されたトランザクションに読み込みます。
		/// </summary>
		public static void DeserializeTransactionBytes( this IDatabase db, byte[] bytes,
			TransactionSerializerReadActions readActions = null,
			TransactionDeserializedActions deserializedActions = null )
		{
			// IImplDatabase がスレッドセーフでない時に必要な処理です。
			var implDb = db as IImplDatabase;
			// When db is not an IImplDatabase, implDb is null and using accepts the null, so no
			// write lock is taken. Inside, the transaction is created but never committed: the
			// serializer fills it from the bytes while recording requested follow-up work in the
			// SharedContext, and only after the reader is disposed does PerformActions run that
			// work against db, still inside the suppression scope and the write lock.
			using( implDb?.BeginWriteLock() )
			{
				// Commit するわけではないため、Committed チェッカは停止する
				using( var s1 = DebugSetting.BeginToSuppressVerifyEdit() )
				{
					// ITransaction を作成します。
					var transaction = db.CreateTransaction();

					// Transaction の ReadContent は SharedContext を使います。
					// その SharedContext を作成します。
					var context = new SharedContext();

					// BinaryReader を作成します。
					using( var reader = DbStream.GetCommittedTransactionReader( bytes ) )
					{
						// TransactionSerializer を作成します。
						var serializer = new TransactionSerializer( db, reader, readActions, deserializedActions );

						// byte 列から ITransaction を作成します。
						serializer.ReadTransaction( transaction, context );
					}

					// ReadContent() で要求された機能を実行します。
					context.PerformActions( db );
				}
			}
		}

		//----------------------------------------

		internal static IImplDatabase GetImplDatabase( this IDatabase db )
		{
			// The type test runs before the result is returned, so callers never receive null; any
			// other database type raises ArgumentException with "db" as its message.
			var implDb = db as IImplDatabase;
			if( !(db is IImplDatabase) ) throw new ArgumentException( "db" );
			return implDb;
		}
		internal static DbCommon GetDbCommon( this IDatabase db )
		{
			// DbCommon carries the state the helpers below share: the load-completed flag, auto
			// numbers, record index definitions, dynamic field sets, error logging and share
			// updates.
			return db.GetImplDatabase().Common;
		}
		public static DbUniquePropertiesContent GetUniqueProperties( this IDatabase db )
		{
			return db.GetDbCommon().GetUniqueProperties();
		}
		public static bool IsShare( this IDatabase db )
		{
			// A database counts as shared exactly when its ShareDbId is not empty.
			return (db.ShareDbId).IsEmpty == false;
		}
		public static DateTime GetNow( this IDatabase db )
		{
			return db.GetDbCommon().CalculationStatusManager.GetNow( null );
		}

		//----------------------------------------
		// Age

		public static long GetTableInfoAge( this IDatabase db )
		{
			// Returns the highest InfoAge among all tables, e.g. tables with ages 3 and 7 give 7;
			// the empty case returns 0 first because Max throws on an empty sequence.
			var tableIds = db.TableIds;
			if( tableIds.Length == 0 ) return 0;
			return tableIds.Select( db.GetTable ).Max( table => table.InfoAge );
		}

		public static ITable[] GetTablesBySort( this IDatabase db, DbPermissionsHolder dbPermissions = null )
		{
			// With no permissions holder every table is returned; otherwise only tables for which
			// IsTableVisible is true are passed on to be sorted.
			if( dbPermissions == null )
			{
				return db.GetTablesBySort( db.TableIds );
			}
			else
			{
				return db.GetTablesBySort( db.TableIds.Where( id => dbPermissions.IsTableVisible( id ) ) );
			}
		}
		public static ITable[] GetTablesBySort( this IDatabase db, IEnumerable<TableId> tableIds )
		{
			var tables = tableIds.Select( db.GetTable ).ToArray();
			// Sorting uses string.Compare, which is culture-sensitive, and Array.Sort is not
			// stable, so tables with equal names may come out in either order.
			Array.Sort( tables, ( ITable a, ITable b ) => string.Compare( a.Name, b.Name ) );
			return tables;
		}
		public static string[] GetTableNames( this IDatabase db, bool sort = false )
		{
			// Names come back in TableIds order unless sort is true.
			var names = db.TableIds.Select( id => db.GetTable( id ).Name ).ToArray();
			if( sort )
			{
				Array.Sort( names, string.Compare );
			}
			return names;
		}

		//----------------------------------------
		// DB サイズ

		/// <summary>
		/// 全レコード数を返します。
		/// </summary>
		public static int GetRecordCount( this IDatabase db )
		{
			// Adds up GetRecordCount of every table; Enumerable.Sum over int is checked, so a
			// total beyond int.MaxValue throws OverflowException.
			return db.TableIds.Select( id => db.GetTable( id ).GetRecordCount() ).Sum();
		}

		/// <summary>
		/// DB サイズが Restriction より小さいことをチェックします。
		/// この場合の DB サイズとは全レコード数、Band/Field 数を差しています。
		/// 大きい場合は RestrictionException 例外が発生します。
		/// </summary>
		public static void VerifyDbSize( this IDatabase db )
		{
			// Both checks use strict greater-than, so reaching a limit passes: with a
			// TotalRecordCount of 100, 100 records pass and 101 throw.
			var res = db.Restriction;

			var recordCount = db.GetRecordCount();
			if( recordCount > res.TotalRecordCount )
			{
				throw new RestrictionException( res, Restriction.Type.TotalRecordCount );
			}

			// The band field limit applies to each band on its own, not to a table's total; the
			// first band found over the limit stops the scan with BandFieldCount as the reason.
			var bandFieldCount = res.BandFieldCount;

			var tables = db.TableIds.Select( db.GetTable );
			foreach( var table in tables )
			{
				var bands = table.Schema.GetAllBands();
				foreach( var band in bands )
				{
					if( band.FieldIds.Length > bandFieldCount )
					{
						throw new RestrictionException( res, Restriction.Type.BandFieldCount );
					}
				}
			}
		}

		/// <summary>
		/// データベースで RestrictionException 例外が発生した場合には、その旨を ErrorOccurred で報告し、false を返します。
		/// 発生しない場合は true を返します。
		/// </summary>
		internal static bool CheckDbSize( this IImplDatabase db )
		{
			// The size check runs under the access lock; only RestrictionException is caught and
			// reported as a fatal error with the exception message appended, and any other
			// exception propagates to the caller.
			try
			{
				using( db.BeginAccessLock() )
				{
					db.VerifyDbSize();
				}
				return true;
			}
			catch( RestrictionException e )
			{
				// 現在のデータベースはこの Brirarel では扱えません。
				var msg = "現在のデータベースはこの Brirarel では扱えません。\n" + e.Message;
				db.InvokeErrorOccurred( msg, isFatal: true );
				return false;
			}
		}

		//----------------------------------------

		/// <summary>
		/// Runs <paramref name="func"/> under the access lock and returns its result.
		/// </summary>
		public static T GetUsing<T>( this IDatabase db, Func<IDatabase, T> func )
		{
			// The access lock is released when the using block exits, after func has produced its
			// value or thrown.
			using( db.BeginAccessLock() )
			{
				return func( db );
			}
		}

		public static void CompleteLoad( this IDatabase db, bool convertCalculationFormula = false )
		{
			// The whole sequence runs under AccessLock; the flag is set first because
			// SchemaChangePostProcessing returns immediately while IsLoadCompleted is false.
			using( db.AccessLock.Lock() )
			{
				var implDb = db.GetImplDatabase();
				implDb.Common.IsLoadCompleted = true;

				// 計算式を変換します。
				if( convertCalculationFormula )
				{
					// Conversion happens after the flag is set and before post-processing, so the
					// rebuilt calculation properties see the converted formulas.
					db.ConvertCalculationFormula();
				}

				// DB スキーマに影響する処理を行います。
				implDb.SchemaChangePostProcessing( db.Age );
			}
		}
		public static bool IsLoadCompleted( this IDatabase db )
		{
			return db.GetDbCommon().IsLoadCompleted;
		}
		private static void ConvertCalculationFormula( this IDatabase db )
		{
			// 計算式型のフィールドは新形式に変換する
			var tables = db.TableIds.Select( db.GetImplTable );
			foreach( var table in tables )
			{
				// For each field, a Calculation formula is parsed and stored back in Save format;
				// when parsing reports an error, the return leaves this lambda, so that field also
				// skips the auto-input and auto-number conversions below.
				table.Schema.ProcessFields( field =>
				{
					if( field.DataType == DataType.Calculation )
					{
						var pos = new BandPosition( table, field.Band );
						var parser = ExpressionParserSelector.ForCalculationDataType( pos, null, db );
						var result = parser.Parse( field.CalculationFormula, field );
						if( result.HasError ) return;

						// Committed を自動更新すると SchemaChangePreProcessing を実行してしまう。
						// また、Band 入力モードは計算式に何も反映しないため、反映しておく
						using( DebugSetting.BeginToSuppressVerifyEdit() )
						{
							field.CalculationFormula = result.GetExpression( ExpressionFormat.Save );
						}
					}
					// Auto-input conversion applies to any field for which IsCalculationAutoInput
					// is true, while auto-number conversion is limited to Number fields that have
					// an AutoNumber.
					if( field.IsCalculationAutoInput() )
					{
						using( DebugSetting.BeginToSuppressVerifyEdit() )
						{
							field.CalculationAutoInput = field.CalculationAutoInput.ConvertCalculationFormula( field );
						}
					}
					if( field.DataType == DataType.Number && field.AutoNumber != null )
					{
						using( DebugSetting.BeginToSuppressVerifyEdit() )
						{
							field.AutoNumber = field.AutoNumber.ConvertCalculationFormula( field );
						}
					}
				} );
			}
		}

		internal static void SchemaChangePostProcessing( this IImplDatabase implDb, long dbAge )
		{
			// ロードが完了していない時は処理しません。
			if( implDb.IsLoadCompleted() == false ) return;

			// Runs four steps in this fixed order: rebuild every table's record index, refresh
			// auto-link multi-values, clear and reset calculation properties, then update dynamic
			// info for the given database age.
			UpdateRecordIndex( implDb );
			implDb.UpdateAutoLinkMultiValue();
			implDb.RemakeCalculationProperty();
			implDb.Common.UpdateDynamicInfo( dbAge );
		}

		private static void UpdateRecordIndex( this IImplDatabase db )
		{
			var tables = db.TableIds.Select( db.GetImplTable );
			foreach( var table in tables )
			{
				// Each table's RecordIndexManager rebuilds its index from the definitions stored
				// through SetRecordIndex.
				table.LinkManager.RecordIndexManager.UpdateIndex();
			}
		}

		private static void UpdateAutoLinkMultiValue( this IImplDatabase db )
		{
			// 自動入力リンク複数値も自動入力であり、計算式用の Dictionary を使い回す可能性がある。
			// そのため、計算プロパティがクリアされないように DataModified をサスペンドする。
			using( DebugSetting.BeginToSuppressVerifyEdit() )
			{
				var tables = db.TableIds.Select( db.GetImplTable );
				foreach( var table in tables )
				{
					// Every field of every table is refreshed against db inside one suppression
					// scope.
					table.Schema.ProcessFields( field => field.UpdateAutoLinkMultiValue( db ) );
				}
			}
		}

		private static void RemakeCalculationProperty( this IImplDatabase db )
		{
			// Two separate passes: every table's calculation properties are cleared before any
			// table's are set again, so no table is set while another still holds its old
			// properties.
			var tables1 = db.TableIds.Select( db.GetImplTable );
			foreach( var table in tables1 )
			{
				table.Schema.ClearCalculationProperty();
			}

			var tables2 = db.TableIds.Select( db.GetImplTable );
			foreach( var table in tables2 )
			{
				table.Schema.SetCalculationProperty( null );
			}
		}

		//----------------------------------------
		// 動的情報

		public static void SetRecordIndex( this IDatabase db, string name, IDictionary<TableId, HashSet<FieldId>> fieldDictionary )
		{
			var implDb = db.GetImplDatabase();
			// The index definition is always stored in DbCommon, but indexes are rebuilt here only
			// after loading; before that, CompleteLoad rebuilds them through
			// SchemaChangePostProcessing.
			implDb.Common.SetRecordIndex( name, fieldDictionary );

			if( db.IsLoadCompleted() )
			{
				UpdateRecordIndex( implDb );
			}
		}
		public static HashSet<FieldId> GetDynamicFieldSet( this IDatabase db, TableId tableId )
		{
			return db.GetImplDatabase().Common.GetDynamicFieldSet( tableId );
		}
		public static double GetAutoNumberNextValue( this IDatabase db, TableId tableId, FieldId fieldId )
		{
			// The next value comes from the AutoNumberProvidedContent held by DbCommon for this
			// table and field.
			return db.GetAutoNumber().GetNextNumber( tableId, fieldId );
		}
		public static AutoNumberProvidedContent GetAutoNumber( this IDatabase db )
		{
			return db.GetDbCommon().GetAutoNumber();
		}

		//----------------------------------------

		[Conditional( "DEBUG" )]
		internal static void VerifyAccessLock( this IDatabase db, bool isShared = true )
		{
		}
		/// <summary>
		/// Calls to this and every other Conditional("DEBUG") method, argument expressions
		/// included, are removed from builds that do not define DEBUG.
		/// </summary>
		[Conditional( "DEBUG" )]
		internal static void VerifyStructure( this IDatabase db )
		{
			var tables = db.GetTables();
			foreach( var table in tables )
			{
			}
		}

		public static long GetLinkTableAge( this IDatabase db, IList<TableId> tableIds )
		{
			// Linkを保持するTableが一つもなければ0にしておく。配列のサイズがゼロだとMax<T>()ではエラーになるため。
			if( tableIds.Count == 0 ) return 0;
			// Returns the highest link age among the listed tables, e.g. link ages 2 and 5 give 5;
			// an empty list gives 0.
			return tableIds.Max( tableId => db.GetTable( tableId ).GetLinkAge() );
		}

		public static ITable FindTable( this IDatabase db, string name )
		{
			// Returns the first table whose Name equals name with ordinal ==, or null when none
			// matches.
			return db.TableIds.Select( db.GetTable ).FirstOrDefault( table => table.Name == name );
		}
		public static string GetTableName( this IDatabase db, TableId tableId )
		{
			return db.GetTable( tableId ).Name;
		}
		public static ITable[] GetTables( this IDatabase db )
		{
			return db.TableIds.Select( db.GetTable ).ToArray();
		}
		internal static IImplTable GetImplTable( this IDatabase db, TableId tableId )
		{
			// The as cast yields null for a table that is not an IImplTable.
			return db.GetTable( tableId ) as IImplTable;
		}

		[Conditional( "DEBUG" )]
		internal static void VerifyAssignedAddingTable( this IDatabase db, ITable table )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyAddingTable( this IDatabase db, ITable table )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyTable( this IDatabase db, ITable table )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyUpdatingSchema( this IDatabase db, ISchema schema )
		{
			// Reading a property into a discard only runs its getter, so any exception the getter
			// throws surfaces in DEBUG builds.
			_ = schema.Table;
		}
		[Conditional( "DEBUG" )]
		internal static void VerifySchema( this IDatabase db, ISchema schema )
		{
			_ = schema.Table;
			_ = schema.RootBand;
		}

		//----------------------------------------

		public static IValueList FindValueList( this IDatabase db, string name )
		{
			// Matches Data.Name exactly and returns null when no value list has that name.
			return db.ValueListIds.Select( db.GetValueList ).FirstOrDefault( list => list.Data.Name == name );
		}
		public static string GetValueListName( this IDatabase db, ValueListId id )
		{
			return db.GetValueList( id ).GetName();
		}
		public static IValueList[] GetValueLists( this IDatabase db )
		{
			return db.ValueListIds.Select( db.GetValueList ).ToArray();
		}
		public static IValueList[] GetValueLists( this IDatabase db, DataType dataType )
		{
			// Keeps only value lists whose Data.DataType equals the requested type, in
			// ValueListIds order.
			return db.ValueListIds.Select( db.GetValueList ).Where( list => list.Data.DataType == dataType ).ToArray();
		}
		public static string[] GetValueListNames( this IDatabase db )
		{
			return db.ValueListIds.Select( id => db.GetValueList( id ).Data.Name ).ToArray();
		}

		internal static ValueListId GetNextValueListId( this IImplDatabase db )
		{
			// The next id is one past the current maximum, e.g. a maximum of 4 gives 5.
			return ValueListId.Get( db, db.GetMaxValueListId() + 1 );
		}

		//----------------------------------------

		[Conditional( "DEBUG" )]
		internal static void VerifyAssignedAddingRecord( this IDatabase db, IRootRecord record )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyAddingRecord( this IDatabase db, IRootRecord record )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyUpdatingRecord( this IDatabase db, IRootRecord record )
		{
		}
		[Conditional( "DEBUG" )]
		internal static void VerifyRecord( this IDatabase db, IRootRecord record )
		{
			_ = record.Band;
		}

		//----------------------------------------

		public static Func<string, string> GetDisplayShortTextFunc( this IDatabase db, DataFormat format )
		{
			// With no ShortTextFormatter the function is null, which the text overloads below
			// treat as leaving the string unchanged.
			var formatter = db.ShortTextFormatter;
			return formatter?.GetDisplayShortTextFunc( format );
		}
		public static string GetDisplayShortText( this IDatabase db, DataFormat format, string str )
		{
			var func = GetDisplayShortTextFunc( db, format );
			// The ?? also falls back to the input when the function itself returns null.
			return func?.Invoke( str ) ?? str;
		}
		public static Func<string, string> GetNormalizeShortTextFunc( this IDatabase db, DataFormat format )
		{
			var formatter = db.ShortTextFormatter;
			return formatter?.GetNormalizeShortTextFunc( format );
		}
		public static string GetNormalizeShortText( this IDatabase db, DataFormat format, string str )
		{
			var func = GetNormalizeShortTextFunc( db, format );
			return func?.Invoke( str ) ?? str;
		}

		internal static void WriteTransactionLog( this IDatabase db, ITransaction transaction, long age )
		{
			// The writer is closed before ToArray so everything it buffered reaches the stream;
			// MemoryStream.ToArray still works after the stream is closed.
			byte[] bytes;
			using( var stream = new MemoryStream() )
			using( var writer = DbStream.GetCommittedTransactionWriter( stream ) )
			{
				transaction.WriteContent( writer );
				writer.Close();
				stream.Close();
				bytes = stream.ToArray();
			}
			db.WriteTransactionLog( bytes, age );
		}
		internal static void WriteTransactionLog( this IDatabase db, byte[] transactionBytes, long age )
		{
			var dataStore = db.GetDataStore();
			// The log name is derived from the age alone, e.g. age 42 gives "db_age_42", so
			// writing the same age again reuses the same name.
			var name = GetTransactionLogName( age );
			dataStore.WriteLogBytes( name, transactionBytes );
		}
		public static string GetTransactionLogName( long age )
		{
			return string.Format( "db_age_{0}", age );
		}
		public static long ParseTransactionLogName( this string name )
		{
			// Only names that are exactly db_age_ followed by digits match; anything else, such as
			// "db_age_x", returns 0.
			var match = DbAgeRegex.Match( name );
			if( match.Success == false )
			{
				return 0;
			}
			long age;
			// The TryParse result is ignored, so digits too large for a long leave age at 0;
			// "db_age_42" returns 42.
			long.TryParse( match.Groups[ "age" ].Value, out age );
			return age;
		}
		/// <summary>
		/// One compiled regex, shared by all callers, exposes the digits through the named group
		/// age.
		/// </summary>
		private static readonly Regex DbAgeRegex = new Regex( @"^db_age_(?<age>\d+)$", RegexOptions.Compiled );

		//----------------------------------------

		internal static void WriteErrorLog( this IDatabase db, string msg, Exception e )
		{
			db.GetDbCommon().WriteErrorLog( msg, e );
		}
		public static async Task UpdateShareDb( this IDatabase db, long thresholdAge = long.MaxValue )
		{
			// The default threshold of long.MaxValue is passed straight to DbCommon.UpdateShareDb.
			await db.GetDbCommon().UpdateShareDb( thresholdAge );
		}

		//----------------------------------------
		// WebApiによる通信

		internal static void InvokeErrorOccurred( this IImplDatabase implDb, DbApiResult ret )
		{
			// Unpacks the API result into the full InvokeErrorOccurred call, including its
			// response option.
			implDb.InvokeErrorOccurred( ret.Error, ret.IsFatal, ret.IsDbDeleted, ret.IsRestoration, ret.ResponseOption );
		}
		/// <summary>
		/// The connection thread's form: an error is not fatal unless fatal is given.
		/// </summary>
		internal static void InvokeErrorOccurred( this IImplDatabase implDb, string msg, bool fatal = false, bool isDbDeleted = false, bool isRestoration = false )
		{
			// Forwards with a null response option.
			implDb.InvokeErrorOccurred( msg, fatal, isDbDeleted, isRestoration, null );
		}
		public static void DebugLostEditLock( this IDatabase db )
		{
			var implDb = db.GetImplDatabase();
			// Calls LostEditLock on the implementation database directly, without going through
			// the lock manager.
			implDb.LostEditLock();
		}

		//----------------------------------------

		public static void GetDump( this IDatabase db, StringBuilder buf, Action<ObjectDumpSetting> settingAction = null )
		{
			// The three dump handlers are registered before settingAction runs, so the caller can
			// add to or adjust them before ObjectUtility walks db as an IDatabase.
			var setting = new ObjectDumpSetting();
			setting.GetValueStringFuncList.Add( GetValueString );
			setting.ShouldDumpFuncList.Add( ShouldDump );
			setting.GetDumpMembersFuncList.Add( GetDumpMembers );
			settingAction?.Invoke( setting );
			ObjectUtility.GetMemberDump( db, typeof( IDatabase ), buf, setting );
		}
		private static string GetValueString( object obj, Type type )
		{
			// The id types print through their ToString, SpaceId is wrapped in braces, and every
			// other type returns null.
			if( type == typeof( DbId ) || type == typeof( TableId ) || type == typeof( BandId ) || type == typeof( FieldId ) || type == typeof( RecordId ) || type == typeof( ValueListId ) )
			{
				return $"{obj}";
			}
			else if( type == typeof( SpaceId ) )
			{
				return $"{{{obj}}}";
			}
			else if( type == typeof( LinkFieldInfo ) )
			{
				return obj.ToString();
			}
			return null;
		}
		private static bool? ShouldDump( object obj, PropertyInfo propertyInfo )
		{
			// Returning false hides a property and null leaves the choice undecided; the hidden
			// properties are back-references such as ITable.Db or IField.Band, and id collections
			// such as TableIds, whose objects GetDumpMembers lists explicitly instead.
			var type = propertyInfo.DeclaringType;
			if( type == typeof( IDatabase ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IDatabase.AccessLock ):
				case nameof( IDatabase.TableIds ):
				case nameof( IDatabase.ValueListIds ):
					return false;
				}
			}
			else if( type == typeof( ITable ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( ITable.Db ):
					return false;
				}
			}
			else if( type == typeof( ISchema ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( ISchema.Table ):
					return false;
				}
			}
			else if( type == typeof( IBand ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IBand.Schema ):
				case nameof( IBand.FieldIds ):
				case nameof( IBand.ChildIds ):
					return false;
				}
			}
			else if( type == typeof( IField ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IField.Band ):
					return false;
				}
			}
			else if( type == typeof( IRecord ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IRecord.Band ):
					return false;
				}
			}
			else if( type == typeof( IChildTable ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IChildTable.Band ):
					return false;
				}
			}
			else if( type == typeof( IValueList ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( IValueList.Db ):
				case "FieldIds":
					return false;
				}
			}
			else if( type == typeof( ValueListData ) )
			{
				switch( propertyInfo.Name )
				{
				case nameof( ValueListData.StringValues ):
				case nameof( ValueListData.DoubleValues ):
					return false;
				}
			}
			return null;
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetDumpMembers( object obj, Type type )
		{
			// Records are matched with obj is IRecord rather than by declared type, so any record
			// object gets record members; that test comes before the IChildTable check.
			if( type == typeof( IDatabase ) )
			{
				return GetDbDumpMembers( (IDatabase)obj );
			}
			else if( type == typeof( ITable ) )
			{
				return GetTableDumpMembers( (ITable)obj );
			}
			else if( type == typeof( IBand ) )
			{
				return GetBandDumpMembers( (IBand)obj );
			}
			else if( obj is IRecord )
			{
				return GetRecordDumpMembers( (IRecord)obj );
			}
			else if( type == typeof( IChildTable ) )
			{
				return GetChildTableDumpMembers( (IChildTable)obj );
			}
			return null;
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetDbDumpMembers( IDatabase db )
		{
			// Tables are listed before value lists, each labelled with its id.
			foreach( var tableId in db.TableIds )
			{
				var table = db.GetTable( tableId );
				yield return ObjectDumpSetting.Element( $"Table[{tableId}]", table );
			}
			foreach( var valueListId in db.ValueListIds )
			{
				var valueList = db.GetValueList( valueListId );
				yield return ObjectDumpSetting.Element( $"ValueList[{valueListId}]", valueList );
			}
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetTableDumpMembers( ITable table )
		{
			// Every record id in the table is dumped through GetRecord.
			foreach( var recordId in table.GetAllRecordIdList() )
			{
				var record = table.GetRecord( recordId );
				yield return ObjectDumpSetting.Element( $"Record[{recordId}]", record );
			}
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetBandDumpMembers( IBand band )
		{
			foreach( var fieldId in band.FieldIds )
			{
				var field = band.GetField( fieldId );
				yield return ObjectDumpSetting.Element( $"Field[{fieldId}]", field );
			}
			foreach( var bandId in band.ChildIds )
			{
				var band2 = band.Schema.GetBand( bandId );
				yield return ObjectDumpSetting.Element( $"ChildBand[{bandId}]", band2 );
			}
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetRecordDumpMembers( IRecord record )
		{
			// BandId comes first, then cells and child tables; null cells and null child tables
			// are skipped.
			yield return ObjectDumpSetting.Element( "BandId", record.Band.Id );
			foreach( var fieldId in record.Band.FieldIds )
			{
				var cell = record.GetCell( fieldId );
				if( cell == null ) continue;
				yield return ObjectDumpSetting.Element( $"Cell[{fieldId}]", cell );
			}
			foreach( var bandId in record.Band.ChildIds )
			{
				var childTable = record.GetChildTable( bandId );
				if( childTable == null ) continue;
				yield return ObjectDumpSetting.Element( $"ChildTable[{bandId}]", childTable );
			}
		}
		private static IEnumerable<ObjectDumpSetting.DumpElement> GetChildTableDumpMembers( IChildTable childTable )
		{
			var num = childTable.GetRecordCount();
			// Child records are reached by position and labelled with their index, e.g. Record[0]
			// to Record[2] for three records.
			for( var i = 0; i < num; ++i )
			{
				var record = childTable.GetRecord( i );
				yield return ObjectDumpSetting.Element( $"Record[{i}]", record );
			}
		}
	}
}
