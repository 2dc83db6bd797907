/*
 * Decides which predefined tables and value lists a new database gets, based on the flags in a
 * DbCreationData, and later finds those choices in the created database. The constructor fills two
 * sorted dictionaries once, and HasTable, the counts and the item getters read them afterwards.
 * GetTable and GetValueListId look items up in the database by name, so they only give results
 * after the tables and value lists exist.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure;

namespace Main.DbCreation
{
	public class CreationSetting
	{
		public bool UseCti { get; }
		public bool  HasOrderDriver { get; }
		public bool UseImeAutoMode { get; }
		/// <summary>
		/// Set only when UseCti is true; otherwise it stays null.
		/// </summary>
		public CtiCustomCreationSetting? CtiCustom { get; }

		public int TableCount => _tableDic.Count;
		public int ValueListCount => _valueListDic.Count;

		/// <summary>
		/// Formulas put off by FieldCreator because they refer to a table not made yet.
		/// </summary>
		internal List<(ITable Table, FieldId FieldId, string Formula)> DeferredFormulas { get; } = new();

		/// <summary>
		/// Sorted by key, so GetTableItems and GetValueListItems return items in key order rather
		/// than the order they were added.
		/// </summary>
		private readonly SortedDictionary<CreationTable, TableItem> _tableDic = new();
		private readonly SortedDictionary<CreationValueList, ValueListItem> _valueListDic = new();

		public CreationSetting( DbCreationData data )
		{
			UseCti = data.UseCti;
			UseImeAutoMode = data.UseImeAutoMode;
			HasOrderDriver = data.OrderDriver;
			if ( UseCti ) CtiCustom = data.CtiCustom!;

			// The call history table does not depend on UseDefinedTables, so it can be the only
			// table selected.
			if ( data.CallHistoryTable ) AddTable( CreationTable.CallHistory );

			if ( !data.UseDefinedTables ) return;

			AddTable( CreationTable.Customer );
			AddValueList( CreationValueList.Gender );
			AddValueList( CreationValueList.BloodType );
			AddValueList( CreationValueList.CustomerClass );

			if ( data.ReservationTable )
			{
				AddTable( CreationTable.Reservation );
				AddTable( CreationTable.Staff );					// 予約テーブルからの参照を持つ
				if ( data.ReservationCourse ) AddTable( CreationTable.ReservationCourse );
				if ( data.ReservationPlace ) AddTable( CreationTable.ReservationRoom );
			}

			if ( data.OrderTable )
			{
				AddTable( CreationTable.Order );
				AddTable( CreationTable.OrderCommodity );
				AddValueList( CreationValueList.OrderCount );
				if ( data.OrderCommodityStock ) AddTable( CreationTable.CommodityStock );
				if ( data.OrderDriver ) AddTable( CreationTable.Staff );				// 売上テーブルからの参照を持つ
			}

			if ( data.ProjectTable )
			{
				AddTable( CreationTable.Project );
				AddTable( CreationTable.Staff );					// 案件テーブルからの参照を持つ
				AddTable( CreationTable.ProjectProgress );
				AddValueList( CreationValueList.ProjectAccuracy );
				AddValueList( CreationValueList.YesNo );		// 利用希望
			}

			if ( data.InquiryTable )
			{
				AddTable( CreationTable.Inquiry );
				AddValueList( CreationValueList.InquiryType );
			}

			if ( data.ShopTable ) AddTable( CreationTable.Shop );
			// This check comes last because Staff can be added by the reservation, order or
			// project branches, and StaffKind must follow whichever of them added it.
			if ( HasTable( CreationTable.Staff ) ) AddValueList( CreationValueList.StaffKind );
		}

		/// <summary>
		/// Because this assigns through the indexer, adding a key again (Staff from several
		/// branches, for example) replaces the entry with a fresh item instead of throwing.
		/// </summary>
		private void AddTable( CreationTable table ) => _tableDic[ table ] = new TableItem { Creation = table };
		private void AddValueList( CreationValueList valueList ) => _valueListDic[ valueList ] = new ValueListItem { Creation = valueList };

		public bool HasTable( CreationTable table ) => _tableDic.ContainsKey( table );

		public TableItem[] GetTableItems() => _tableDic.Keys.Select( key => _tableDic[ key ] ).ToArray();
		public ValueListItem[] GetValueListItems() => _valueListDic.Keys.Select( key => _valueListDic[ key ] ).ToArray();

		public ITable? GetTable( IDatabase db, CreationTable creationTable )
		{
			// Returns null for a table that was not selected; for a selected table, the result is
			// whatever FindTable returns for its name.
			if ( !_tableDic.TryGetValue( creationTable, out var item ) ) return null;
			return GetTable( db, item );
		}

		public ITable? GetTable( IDatabase db, TableItem item )
		{
			var tableName = item.TableName;
			return db.FindTable( tableName );
		}

		public ValueListId GetValueListId( IDatabase db, CreationValueList creationValueList )
		{
			if ( !_valueListDic.TryGetValue( creationValueList, out var item ) ) return ValueListId.Empty;

			var valueListName = item.ValueListName;
			// The null-forgiving operator assumes every selected value list already exists in db
			// under its item's name.
			return db.FindValueList( valueListName )!.Id;
		}
	}
}
