/*
 * Field builders, one per table kind, called from CreateTables with a FieldCreator bound to the
 * new table. Each adds input fields, links to other created tables, and calculation fields whose
 * formulas reach into referring records through GetRefRecords tokens. Optional fields are added
 * only when HasTable shows the related table is part of this creation. Fields read by formulas
 * elsewhere, such as 料金, 合計, 在庫 and 着信回数, are added under the same HasTable conditions those
 * formulas are guarded by.
 */
using System.Linq;
using DataStructure;
using Main.FieldDefinition.AutoInput;
using UiSupporting;

namespace Main.DbCreation
{
   partial class DbCreator
   {
      #region テーブル作成関連

      private static void CreateShop( FieldCreator creator )
      {
         creator.Add( 店舗名, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );

         if ( creator.HasTable( CreationTable.Customer ) ) {
            // Counts customers whose 登録店舗 link points at this shop.
            creator.AddCalculation( 登録顧客数, $"COUNT([{GetRefRecords( CreationTable.Customer, 登録店舗 )}])" );
         }

         if ( creator.HasTable( CreationTable.Inquiry ) ) {
            creator.AddCalculation( 問い合わせ回数, $"COUNT([{GetRefRecords( CreationTable.Inquiry, 店舗 )}])" );
         }

         if ( creator.HasTable( CreationTable.Reservation ) ) {
            // Counts linked reservations from the first day of last month up to, but not
            // including, the first day of this month. For example, on 15 March this is 1 Feb to
            // before 1 Mar.
            creator.AddCalculation( 前月予約回数,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Reservation, 店舗 )}/予約日時]>=DATE(YEAR(TODAY()), MONTH(TODAY())-1, 1),
      [{GetRefRecords( CreationTable.Reservation, 店舗 )}/予約日時]<DATE(YEAR(TODAY()), MONTH(TODAY()), 1)
   ), 1, 0))" );
            creator.AddCalculation( 今月予約回数,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Reservation, 店舗 )}/予約日時]>=DATE(YEAR(TODAY()), MONTH(TODAY()), 1),
      [{GetRefRecords( CreationTable.Reservation, 店舗 )}/予約日時]<DATE(YEAR(TODAY()), MONTH(TODAY())+1, 1)
   ), 1, 0))" );

            if ( creator.HasTable( CreationTable.ReservationCourse ) ) {
               // Sums the 料金 of this shop's reservations. CreateReservation adds 料金 only when the
               // course table exists, which is the same condition checked here.
               creator.AddCalculation( 予約総額, $"SUM([{GetRefRecords( CreationTable.Reservation, 店舗 )}/料金])" );
            }
         }

         if ( creator.HasTable( CreationTable.Order ) ) {
            creator.AddCalculation( 前月注文回数,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Order, 店舗 )}/注文日]>=DATE(YEAR(TODAY()), MONTH(TODAY())-1, 1),
      [{GetRefRecords( CreationTable.Order, 店舗 )}/注文日]<DATE(YEAR(TODAY()), MONTH(TODAY()), 1)
   ), 1, 0))" );
            creator.AddCalculation( 今月注文回数,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Order, 店舗 )}/注文日]>=DATE(YEAR(TODAY()), MONTH(TODAY()), 1),
      [{GetRefRecords( CreationTable.Order, 店舗 )}/注文日]<DATE(YEAR(TODAY()), MONTH(TODAY())+1, 1)
   ), 1, 0))" );
            // Sums the 合計 of this shop's orders and shows the result in yen format.
            creator.AddCalculation( 注文総額, $"SUM([{GetRefRecords( CreationTable.Order, 店舗 )}/合計])" ).CellValueFormatDirect = CellValueFormat.GetYenFormat();
         }

         if ( creator.HasTable( CreationTable.Project ) ) {
            // 案件
            creator.AddCalculation( 案件数, $"COUNT([{GetRefRecords( CreationTable.Project, 店舗 )}])" );
         }

         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateStaff( FieldCreator creator )
      {
         creator.Add( 名前, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );

         creator.Add( スタッフ種別, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.StaffKind );

         creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, isSortKey: false, defaultValue: null );

         if ( creator.HasTable( CreationTable.Project ) && creator.HasTable( CreationTable.ProjectProgress ) ) {
            // Sums 金額 over projects assigned to this staff member whose progress record has 売上対象
            // "Yes" and whose 日付 is on or after the first of this month. Rows that do not match
            // give "" instead of a number. The progress table is required because 売上対象 lives
            // there.
            creator.AddCalculation( 今月の売上,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Project, 担当者 )}/進捗//売上対象]=""Yes"",
      [{GetRefRecords( CreationTable.Project, 担当者 )}/日付]>=DATE(YEAR(TODAY()), MONTH(TODAY()), 1)),
   [{GetRefRecords( CreationTable.Project, 担当者 )}/金額],
   """"))" );
            creator.AddCalculation( 今年の売上,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Project, 担当者 )}/進捗//売上対象]=""Yes"",
      [{GetRefRecords( CreationTable.Project, 担当者 )}/日付]>=DATE(YEAR(TODAY()), 1, 1)),
   [{GetRefRecords( CreationTable.Project, 担当者 )}/金額],
   """"))" );
         }

         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateCustomer( FieldCreator creator )
      {
         creator.Add( 名前, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );

         var phoneticField = creator.Add( フリガナ, DataType.ShortText, DataFormat.None, isSortKey: false, defaultValue: null );
         // フリガナ gets its initial value from PHONETIC applied to 名前.
         phoneticField.CalculationAutoInput = new CalculationAutoInputDefinition( "PHONETIC([名前])",
                                                                                  CalculationAutoInputTiming.InitialValue, creator.Db,
                                                                                  phoneticField );

         creator.Add( 分類, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.CustomerClass );
         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 登録店舗, CreationTable.Shop );
         }

         creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, true, false );

         var zip = creator.Add( 郵便番号, DataType.ShortText, DataFormat.ZipCode, isSortKey: false );

         var address = creator.Add( 住所, DataType.ShortText, DataFormat.None, isSortKey: false, button: FunctionButtonType.Map );
         // The zip code detail needs the address field's Id. It is set in a final action, and the
         // lambda reads address.Id when that action runs.
         creator.AddFinalAction( () => {
                                    zip.ZipCodeDetail = new ZipCodeDetail { AddressFieldId = address.Id };
                                 } );

         creator.Add( 建物など, DataType.ShortText, DataFormat.None, isSortKey: false );

         creator.Add( 生年月日, DataType.DateTime, DataFormat.Date, isSortKey: false );

         // Empty when there is no birth date. Otherwise it is AGE in years followed by the extra
         // months from DATEDIF "YM", for example "35歳 4ヶ月".
         creator.AddCalculation( 年齢, @$"IF([{生年月日}]="""", """", AGE([{生年月日}]) & ""歳 "" & DATEDIF([{生年月日}], TODAY(), ""YM"") & ""ヶ月"")" );

         // The birth month field is one of the fields SetLayout gives automatic width.
         creator.AddCalculation( 誕生月, $"MONTH([{生年月日}])" );

         creator.Add( 性別, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.Gender );

         creator.Add( 血液型, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.BloodType );

         creator.Add( Eメール, DataType.ShortText, DataFormat.Hankaku, isSortKey: false, button: FunctionButtonType.Mailer );

         creator.Add( URL, DataType.ShortText, DataFormat.Hankaku, isSortKey: false, button: FunctionButtonType.Browser );

         creator.Add( ファイル, DataType.ShortText, DataFormat.None, isSortKey: false, button: FunctionButtonType.App );

         if ( creator.HasTable( CreationTable.CallHistory ) ) {
            creator.AddCalculation( 着信回数, $"COUNT([{GetRefRecords( CreationTable.CallHistory, 顧客 )}])" );

            // Finds the latest 着信日時 among this customer's calls and looks up the call record with
            // that date and time.
            creator.AddCalculation( 最後の着信, @$"LOOKUP(MAX([{GetRefRecords(
                                                           CreationTable.CallHistory,
                                                           顧客
                                                          )}/着信日時]),
  [{GetRefRecords( CreationTable.CallHistory, 顧客 )}/着信日時],
  [{GetRefRecords( CreationTable.CallHistory, 顧客 )}])" );
         }

         if ( creator.HasTable( CreationTable.Inquiry ) ) {
            creator.AddCalculation( 問い合わせ回数, $"COUNT([{GetRefRecords( CreationTable.Inquiry, 顧客 )}])" );

            creator.AddCalculation( 最後の問い合わせ,
                                    $@"LOOKUP(MAX([{GetRefRecords( CreationTable.Inquiry, 顧客 )}/受付日]),
  [{GetRefRecords( CreationTable.Inquiry, 顧客 )}/受付日],
  [{GetRefRecords( CreationTable.Inquiry, 顧客 )}])" );
         }

         if ( creator.HasTable( CreationTable.Reservation ) ) {
            creator.AddCalculation( 予約回数, $"COUNT([{GetRefRecords( CreationTable.Reservation, 顧客 )}])" );
            creator.AddCalculation( 最後の予約,
                                    $@"LOOKUP(MAX([{GetRefRecords( CreationTable.Reservation, 顧客 )}/予約日時]),
  [{GetRefRecords( CreationTable.Reservation, 顧客 )}/予約日時],
  [{GetRefRecords( CreationTable.Reservation, 顧客 )}])" );
            if ( creator.HasTable( CreationTable.ReservationCourse ) ) {
               creator.AddCalculation( 予約総額, $"SUM([{GetRefRecords( CreationTable.Reservation, 顧客 )}/料金])" );
            }
         }

         if ( creator.HasTable( CreationTable.Order ) ) {
            creator.AddCalculation( 注文回数, $"COUNT([{GetRefRecords( CreationTable.Order, 顧客 )}])" );
            // Sums the 合計 of the customer's orders in yen format; 合計 is a calculation defined in
            // CreateOrder.
            creator.AddCalculation( 注文総額, $"SUM([{GetRefRecords( CreationTable.Order, 顧客 )}/合計])" ).CellValueFormatDirect = CellValueFormat.GetYenFormat();
         }

         if ( creator.HasTable( CreationTable.Project ) ) {
            // Sums 金額 of the customer's projects whose progress has 売上対象 "Yes", using "" for the
            // other rows.
            creator.AddCalculation( 売上合計,
                                    $@"SUM(IF([{GetRefRecords(
                                                      CreationTable.Project,
                                                      顧客
                                                     )}/進捗//売上対象]=""Yes"", [{GetRefRecords( CreationTable.Project, 顧客 )}/金額], """"))" ).CellValueFormatDirect =
               CellValueFormat.GetYenFormat();
         }

         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateCallHistory( FieldCreator creator, CtiCustomCreationSetting ctiCustom )
      {
         creator.Add( CallHistoryDateTime, DataType.DateTime, DataFormat.DateTimeSec, isSortKey: false, defaultValue: null );

         creator.AddCalculation( 曜日, $"TEXT.D([{CallHistoryDateTime}], \"ddd\")" );

         creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, isSortKey: false, defaultValue: null );

         if ( creator.HasTable( CreationTable.Customer ) ) {
            // Links each call to the customer record whose phone number matches the call's phone
            // number.
            creator.AddAutoLink( 顧客, CreationTable.Customer, TelNoName, TelNoName );
            creator.AddCalculation( 顧客分類, $"[{顧客}//{分類}]" );
            // Reads the customer's 着信回数. CreateCustomer adds that field whenever the call history
            // table is created, so the field exists when this runs.
            creator.AddCalculation( 顧客着信回数, $"[{顧客}//{着信回数}]" );
         }

         if ( creator.HasTable( CreationTable.Staff ) ) {
            creator.AddAutoLink( スタッフ, CreationTable.Staff, TelNoName, TelNoName );
         }

         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 店舗, CreationTable.Shop );
         }

         //ctiCustom
         if ( ctiCustom?.IsValid() == true ) {
            var searchTable     = ctiCustom.SearchTable;
            // The custom search table's link field is named after that table, made unique among
            // the root fields.
            var searchTableName = creator.RootFieldCreator.GetUniqFieldName( searchTable.Name );
            var fieldId         = ctiCustom.SearchFieldId;
            creator.AddAutoLink( searchTableName, searchTable, fieldId, TelNoName );
         }
      }

      private static void CreateReservation( FieldCreator creator, bool useCti )
      {
         creator.Add( 予約日時, DataType.DateTime, DataFormat.DateTime, isSortKey: false, defaultValue: null );

         // 終了
         if ( creator.HasTable( CreationTable.ReservationCourse ) ) {
            // Empty unless both 予約日時 and コース are filled, when COUNT returns 2. Otherwise the
            // course minutes are converted to days (minutes divided by 1440; 90 minutes is 0.0625)
            // and added to the start, and the last five characters of the result are kept.
            creator.AddCalculation( 終了時刻, $"IF(COUNT([予約日時], [{コース}])<2, \"\", RIGHT([予約日時] + [{コース}//{時間_分}] / (24 * 60), 5))" );
         }

         // 曜日
         creator.AddCalculation( 曜日, $"TEXT.D([{予約日時}], \"ddd\")" );

         // 店舗
         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 店舗, CreationTable.Shop );
         }

         // 電話番号
         if ( useCti ) {
            // The phone field exists only with CTI, and the customer link below then matches on
            // it.
            creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, isSortKey: false, defaultValue: null );
         }

         // 顧客
         if ( creator.HasTable( CreationTable.Customer ) ) {
            if ( useCti ) {
               creator.AddTableLink( 顧客, CreationTable.Customer, TelNoName, TelNoName );
            }
            else {
               creator.AddTableLink( 顧客, CreationTable.Customer );
            }
         }

         // スタッフ
         if ( creator.HasTable( CreationTable.Staff ) ) {
            creator.AddTableLink( スタッフ, CreationTable.Staff );
         }

         // コース
         if ( creator.HasTable( CreationTable.ReservationCourse ) ) {
            creator.AddTableLink( コース, CreationTable.ReservationCourse );
            creator.AddCalculation( 時間_分, $"[{コース}//{時間_分}]" );
            creator.AddCalculation( 料金, $"[{コース}//{料金}]" );
         }

         // 部屋
         if ( creator.HasTable( CreationTable.ReservationRoom ) ) {
            creator.AddTableLink( 部屋, CreationTable.ReservationRoom );
         }
      }

      private static void CreateReservationCourse( FieldCreator creator )
      {
         creator.Add( コース名, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );
         creator.Add( 時間_分, DataType.Number, DataFormat.None, isSortKey: false, defaultValue: null );
         ( (ICellValueFormat)creator.Add( 料金, DataType.Number, DataFormat.CustomNumber, isSortKey: false, defaultValue: null ) ).CustomNumberFormat = CustomNumberFormat.GetYenFormat();
         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateReservationPlace( FieldCreator creator )
      {
         creator.Add( 名称, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );
         creator.Add( 座席数, DataType.Number, DataFormat.None, isSortKey: false, defaultValue: null );
         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateOrder( FieldCreator creator, bool useCti, bool hasDriver )
      {
         // Order numbers are auto-numbered.
         creator.Add( 注文番号, DataType.Number, DataFormat.None, false, false, true ).AutoNumber = new AutoNumberDefinition( 1d, null, null, false, 1d );
         // The order date defaults to today.
         creator.Add( 注文日, DataType.DateTime, DataFormat.Date, false, false, false, null, null, ValueKind.Today );
         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 店舗, CreationTable.Shop );
         }

         if ( useCti ) {
            creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, isSortKey: false, defaultValue: null );
         }

         if ( creator.HasTable( CreationTable.Customer ) ) {
            if ( useCti ) {
               creator.AddTableLink( 顧客, CreationTable.Customer, TelNoName, TelNoName );
            }
            else {
               creator.AddTableLink( 顧客, CreationTable.Customer );
            }
         }

         if ( hasDriver ) {
            creator.AddTableLink( ドライバー, CreationTable.Staff );
         }

         // 小計 sums the 金額 of all 明細 band rows.
         creator.AddCalculation( 小計, $"SUM([{Band明細}/{金額}])" ).CellValueFormatDirect = CellValueFormat.GetYenFormat();
         ( (ICellValueFormat)creator.Add( 税率, DataType.Number, DataFormat.CustomNumber, isSortKey: false, defaultValue: 0.1 ) ).CustomNumberFormat =
            new CustomNumberFormat( 0, null, false, false, true );
         // Computed only when both 小計 and 税率 are filled, and rounded down. For example, 1,234 ×
         // 0.1 = 123.4 gives 123.
         creator.AddCalculation( 消費税, $"IF(COUNT([{小計}], [{税率}])=2, ROUNDDOWN([{小計}] * [{税率}]), \"\")" ).CellValueFormatDirect =
            CellValueFormat.GetYenFormat();
         // With the example above, 1,234 + 123 = 1,357.
         creator.AddCalculation( 合計, $"SUM([{小計}], [{消費税}])" ).CellValueFormatDirect = CellValueFormat.GetYenFormat();
         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );

         var itemBand = creator.AddBand( Band明細 );
         itemBand.AddTableLink( 商品, CreationTable.OrderCommodity );
         var priceField = itemBand.Add( 単価, DataType.Number, DataFormat.CustomNumber, defaultValue: null );
         ( (ICellValueFormat)priceField ).CustomNumberFormat = CustomNumberFormat.GetYenFormat();
         // The unit price is filled in from the chosen product's 単価 while new or existing records
         // are edited.
         priceField.CalculationAutoInput = new CalculationAutoInputDefinition( $"[{商品}//{単価}]", CalculationAutoInputTiming.NewRecordEditing | CalculationAutoInputTiming.ExistingRecordEditing, creator.Db,
                                                                               priceField );
         itemBand.Add( 数量, DataType.Number, DataFormat.None, listType: CreationValueList.OrderCount );
         // Empty unless both quantity and unit price are filled; for example, 3 × 500 gives 1,500.
         itemBand.AddCalculation( 金額, $"IF(COUNT([{数量}], [{単価}])=2, [{数量}] * [{単価}], \"\")" ).CellValueFormatDirect = CellValueFormat.GetYenFormat();
         itemBand.Add( 備考, DataType.ShortText, DataFormat.None, defaultValue: null );

         // 在庫
         if ( creator.HasTable( CreationTable.OrderCommodity ) && creator.HasTable( CreationTable.CommodityStock ) ) {
            // Reads the product's 在庫, which CreateOrderCommodity adds under the same two-table
            // condition.
            itemBand.AddCalculation( 現在の在庫, $"[{商品}//{在庫}]" );
         }
      }

      private static void CreateOrderCommodity( FieldCreator creator )
      {
         creator.Add( 商品名, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );

         ( (ICellValueFormat)creator.Add( 単価, DataType.Number, DataFormat.CustomNumber, isSortKey: false, defaultValue: null ) ).CustomNumberFormat = CustomNumberFormat.GetYenFormat();

         // 在庫
         if ( creator.HasTable( CreationTable.Order ) ) {
            if ( creator.HasTable( CreationTable.CommodityStock ) ) {
               // Stock is the total purchased quantity minus the quantities of order band rows
               // whose 商品 equals [/]. For example, 50 purchased and 12 ordered leaves 38.
               creator.AddCalculation( 在庫,
                                       $@"SUM([{GetRefRecords( CreationTable.CommodityStock, 商品 )}/数量])
-SUM(IF([{GetRefRecords( CreationTable.Order, 商品 )}/{Band明細}/商品]=[/], [{GetRefRecords( CreationTable.Order, 商品 )}/{Band明細}/数量], 0))" ).CellValueFormatDirect =
                  CellValueFormat.GetDefaultNumberFormat();
            }

            // 前月売上、今月売上、前月比
            creator.AddCalculation( 前月売上,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Order, 商品 )}/注文日] >= DATE(YEAR(TODAY()), MONTH(TODAY())-1, 1),
      [{GetRefRecords( CreationTable.Order, 商品 )}/注文日] <  DATE(YEAR(TODAY()), MONTH(TODAY()), 1)),
   IF([{GetRefRecords( CreationTable.Order, 商品 )}/{Band明細}/商品]=[/], [{GetRefRecords(
                                                                                  CreationTable.Order,
                                                                                  商品
                                                                                 )}/{Band明細}/金額], 0),
   0))" );
            creator.AddCalculation( 今月売上,
                                    $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Order, 商品 )}/注文日] >= DATE(YEAR(TODAY()), MONTH(TODAY()), 1),
      [{GetRefRecords( CreationTable.Order, 商品 )}/注文日] <  DATE(YEAR(TODAY()), MONTH(TODAY())+1, 1)),
   IF([{GetRefRecords( CreationTable.Order, 商品 )}/{Band明細}/商品]=[/], [{GetRefRecords(
                                                                                  CreationTable.Order,
                                                                                  商品
                                                                                 )}/{Band明細}/金額], 0),
   0))" );
            // Compares this month's daily average with last month's. For example, on day 10 with
            // 30,000 this month and 62,000 over a 31-day last month, the result is 3,000 / 2,000 −
            // 1 = 0.5. When last month is 0, the result is 0 if this month is also 0, and an error
            // otherwise.
            creator.AddCalculation( 前月比,
                                    $@"IF([前月売上]=0,
   IF([今月売上]=0, 0, ERROR(""前月分が 0 円のため計算できません。"")),
   ([今月売上] / DAY(TODAY())) / ([前月売上] / DAY(EOMONTH(TODAY(),-1))) - 1.0)" ).CellValueFormatDirect =
               CellValueFormat.GetCustomNumberFormat( 0, null, false, false, true );
         }

         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      private static void CreateCommodityStock( FieldCreator creator )
      {
         // The purchase date defaults to today.
         creator.Add( 仕入日, DataType.DateTime, DataFormat.Date, false, false, false, null, null, ValueKind.Today );

         creator.AddTableLink( 商品, CreationTable.OrderCommodity );
         ( (ICellValueFormat)creator.Add( 数量, DataType.Number, DataFormat.CustomNumber, isSortKey: false, defaultValue: null ) ).CustomNumberFormat = new CustomNumberFormat();
      }

      private static void CreateProject( FieldCreator creator )
      {
         // The project Id is auto-numbered using the format from
         // AutoNumberFormatSettingWindow.GetA5Format.
         creator.Add( 案件ID, DataType.ShortText, DataFormat.None, false, false, true ).AutoNumber =
            new AutoNumberDefinition( 1d, creator.Db, AutoNumberFormatSettingWindow.GetA5Format(), false, 1d );

         creator.Add( 案件名, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null );

         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 店舗, CreationTable.Shop );
         }

         creator.AddTableLink( 進捗, CreationTable.ProjectProgress );

         creator.Add( 確度, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.ProjectAccuracy );

         ( (ICellValueFormat)creator.Add( 金額, DataType.Number, DataFormat.CustomNumber, isSortKey: false, defaultValue: null ) ).CustomNumberFormat = CustomNumberFormat.GetYenFormat();

         creator.Add( 日付, DataType.DateTime, DataFormat.Date, isSortKey: false, defaultValue: null );

         // 顧客
         creator.AddTableLink( 顧客, CreationTable.Customer );
         // 担当者
         creator.AddTableLink( 担当者, CreationTable.Staff );

         // 対応回数
         creator.AddCalculation( 対応回数, $"COUNTB([{Bandコメント}/日付])" );

         creator.Add( メモ, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );

         // コメント
         var messageBand = creator.AddBand( Bandコメント );
         messageBand.Add( 日付, DataType.DateTime, DataFormat.Date, defaultValue: null );
         messageBand.Add( コメント, DataType.ShortText, DataFormat.None, defaultValue: null );
      }

      private static void CreateProjectProgress( FieldCreator creator )
      {
         creator.Add( No_, DataType.Number, DataFormat.None, false, false, true );
         // Progress names are unique.
         creator.Add( 進捗名, DataType.ShortText, DataFormat.None, isSortKey: true, defaultValue: null, unique: true );
         creator.Add( 売上対象, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.YesNo );

         // 前月合計、今月合計
         // 案件・進捗
         creator.AddCalculation( 前月合計,
                                 $@"SUM(IF(
   AND(
      [{GetRefRecords( CreationTable.Project, 進捗 )}/日付] >= DATE(YEAR(TODAY()), MONTH(TODAY())-1, 1),
      [{GetRefRecords( CreationTable.Project, 進捗 )}/日付] <  DATE(YEAR(TODAY()), MONTH(TODAY()), 1)),
   [{GetRefRecords( CreationTable.Project, 進捗 )}/金額],
   0))" );
         // Only a lower bound is used: any 日付 from the first of this month onward counts.
         creator.AddCalculation( 今月合計,
                                 $@"SUM(IF(
   [{GetRefRecords( CreationTable.Project, 進捗 )}/日付] >= DATE(YEAR(TODAY()), MONTH(TODAY()), 1),
   [{GetRefRecords( CreationTable.Project, 進捗 )}/金額],
   0))" );
      }

      private static void CreateInquiry( FieldCreator creator, bool useCti )
      {
         // The inquiry date defaults to today.
         creator.Add( 受付日, DataType.DateTime, DataFormat.Date, false, false, false, null, null, ValueKind.Today );

         if ( creator.HasTable( CreationTable.Shop ) ) {
            creator.AddTableLink( 店舗, CreationTable.Shop );
         }

         if ( useCti ) {
            creator.Add( TelNoName, DataType.ShortText, DataFormat.Tel, isSortKey: false, defaultValue: null );
         }

         if ( creator.HasTable( CreationTable.Customer ) ) {
            if ( useCti ) {
               creator.AddTableLink( 顧客, CreationTable.Customer, TelNoName, TelNoName );
            }
            else {
               creator.AddTableLink( 顧客, CreationTable.Customer );
            }
         }

         // Uses the inquiry type value list, whose クレーム entry is the value the conditional
         // formatting rule matches.
         creator.Add( 種類, DataType.ShortText, DataFormat.None, isSortKey: false, listType: CreationValueList.InquiryType );
         creator.Add( 内容, DataType.LongText, DataFormat.None, isSortKey: false, defaultValue: null );
      }

      #endregion
   }
}
