/*
 * Applies UI defaults after the tables exist. It sets a record-selection filter on the customer
 * table and turns on automatic column width for any field named 曜日 or 誕生月 in any table. Both are
 * called from CreateDbData inside its access lock.
 */
using System.Linq;
using DataStructure;
using DataStructure.Filter;
using InfoBase;
using Main.LayoutKeeping;
using Main.Parts.Filter;
using Main.Settings;
using UiSupporting.DataGrid;

namespace Main.DbCreation
{
   // 補足処理（テーブル作成以外の）
   partial class DbCreator
   {
      #region フィルター関連

      private static void SetFilter( IDatabase db, FilterKeeper filterKeeper, CreationSetting creationSetting )
      {
         // 顧客
         if ( creationSetting.HasTable( CreationTable.Customer ) ) {
            var customerTable = creationSetting.GetTable( db, CreationTable.Customer );
            var customerTableId = customerTable.Id;
            // Only the 名前 and phone fields that exist are kept, and each becomes a StartsWith
            // condition in the root filter.
            var fieldIds = new[] { customerTable.FindRootField( 名前 ), customerTable.FindRootField( TelNoName ) }.
                           Where( field => field != null ).
                           Select( field => field.Id ).ToArray();
            var contentList = fieldIds.
               Select( fieldId => ConditionContent.Create( customerTableId, fieldId, FilterOperator.StartsWith ) ).
               ToArray();
            var content = FilterContent.CreateRoot( contentList );
            filterKeeper.SetRecordSelectionFilter( customerTableId, content );
         }
      }

      #endregion

      #region レイアウト関連

      private static void SetLayout( IDatabase db, LayoutKeeper layoutKeeper, CreationSetting creationSetting )
      {
         SetFieldAutoWidth( db, layoutKeeper, new[] { 曜日, 誕生月, } );
      }

      private static void SetFieldAutoWidth( IDatabase db, LayoutKeeper layoutKeeper, string[] fieldNames )
      {
         // Every table is scanned because the same field name, such as 曜日, appears in several
         // tables.
         foreach ( var table in db.GetTables() ) {
            foreach ( var fieldName in fieldNames ) {
               var field = table.FindRootField( fieldName );
               if ( field != null ) {
                  layoutKeeper.FieldWidthSet.SetAutoWidth( table.Id, field.Id );
               }
            }
         }
      }

      #endregion
   }
}
