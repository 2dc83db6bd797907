/*
 * Builds a new database from a DbCreationData description. Start shows the creation dialog, then
 * PrepareDbFile makes the data folder and setting file and locks the setting file, and
 * CreateDbFiles fills a MainContainer through CreateDbData. CreateDbData runs CreateTables first,
 * then sets global settings, filters, layouts, conditional formats and optional CTI settings, all
 * of which look fields up by the name constants declared here. Errors come back as message
 * strings, with null meaning success, and Start deletes partial output when creation fails. The
 * isDemo flag keeps named layouts and adds project progress colouring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.IO;
using Main.Cti;
using Main.DbShare;
using Main.FieldDefinition;
using Main.FieldDefinition.AutoInput;
using Main.LayoutKeeping;
using Main.Parts.Aggregate;
using Main.Parts.Filter;
using Main.Settings;
using UiSupporting;
using Main.Data;
using UiSupporting.ConditionalFormatting;
using UiSupporting.ConditionFormula;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Filter;
using DataStructure.Serialization;
using DataStructure.Storing;
using UtilitiesLib.Log;
using System.Diagnostics;

namespace Main.DbCreation
{
   /// <summary>
   /// データベース作成処理
   /// </summary>
   public partial class DbCreator
   {
      /// <summary>
      /// Keeps the UI context that Start uses for the telephone number splitter, the window checker
      /// and error messages.
      /// </summary>
      public DbCreator( UiGlobal uiGlobal )
      {
         _uiGlobal = uiGlobal;
      }

      //////////////////////////
      // テーブル
      //////////////////////////

      #region メインテーブル

      /// <summary>
      /// 店舗テーブル
      /// </summary>
      public const string 店舗 = "店舗";

      /// <summary>
      /// 店舗名テーブル
      /// </summary>
      public const string 店舗名 = "店舗名";

      /// <summary>
      /// 登録顧客数テーブル
      /// </summary>
      public const string 登録顧客数 = "登録顧客数";

      /// <summary>
      /// 前月予約回数テーブル
      /// </summary>
      public const string 前月予約回数 = "前月予約回数";

      /// <summary>
      /// 今月予約回数テーブル
      /// </summary>
      public const string 今月予約回数 = "今月予約回数";

      /// <summary>
      /// 前月注文回数テーブル
      /// </summary>
      public const string 前月注文回数 = "前月注文回数";

      /// <summary>
      /// 今月注文回数テーブル
      /// </summary>
      public const string 今月注文回数 = "今月注文回数";

      /// <summary>
      /// 案件数テーブル
      /// </summary>
      public const string 案件数 = "案件数";

      #endregion

      #region スタッフテーブル

      /// <summary>
      /// 電話番号テーブル
      /// </summary>
      public const string TelNoName = "電話番号";

      /// <summary>
      /// 名前テーブル
      /// </summary>
      public const string 名前 = "名前";

      /// <summary>
      /// スタッフ種別テーブル
      /// </summary>
      public const string スタッフ種別 = "スタッフ種別";

      /// <summary>
      /// 今月売上テーブル
      /// </summary>
      public const string 今月の売上 = "今月の売上";

      /// <summary>
      /// 今年売上テーブル
      /// </summary>
      public const string 今年の売上 = "今年の売上";

      #endregion

      #region 共通テーブル

      /// <summary>
      /// 備考テーブル
      /// </summary>
      public const string メモ = "メモ";

      #endregion

      #region 顧客テーブル

      /// <summary>
      /// フリガナテーブル
      /// </summary>
      public const string フリガナ = "フリガナ";

      /// <summary>
      /// 種別テーブル
      /// </summary>
      public const string 分類 = "分類";

      /// <summary>
      /// 登録店舗テーブル
      /// </summary>
      public const string 登録店舗 = "登録店舗";

      /// <summary>
      /// 郵便番号テーブル
      /// </summary>
      public const string 郵便番号 = "郵便番号";

      /// <summary>
      /// 住所テーブル
      /// </summary>
      public const string 住所 = "住所";

      /// <summary>
      /// 建物などテーブル
      /// </summary>
      public const string 建物など = "建物など";

      /// <summary>
      /// 生年月日テーブル
      /// </summary>
      public const string 生年月日 = "生年月日";

      /// <summary>
      /// 年齢テーブル
      /// </summary>
      public const string 年齢 = "年齢";

      /// <summary>
      /// 誕生月テーブル
      /// </summary>
      public const string 誕生月 = "誕生月";

      /// <summary>
      /// 性別テーブル
      /// </summary>
      public const string 性別 = "性別";

      /// <summary>
      /// 血液型テーブル
      /// </summary>
      public const string 血液型 = "血液型";

      /// <summary>
      /// Eメールテーブル
      /// </summary>
      public const string Eメール = "Eメール";

      /// <summary>
      /// URLテーブル
      /// </summary>
      public const string URL = "URL";

      /// <summary>
      /// ファイルテーブル
      /// </summary>
      public const string ファイル = "ファイル";

      /// <summary>
      /// 着信回数テーブル
      /// </summary>
      public const string 着信回数 = "着信回数";

      /// <summary>
      /// 最後の着信テーブル
      /// </summary>
      public const string 最後の着信 = "最後の着信";

      /// <summary>
      /// 問い合わせ回数テーブル
      /// </summary>
      public const string 問い合わせ回数 = "問い合わせ回数";

      /// <summary>
      /// 最後の問い合わせテーブル
      /// </summary>
      public const string 最後の問い合わせ = "最後の問い合わせ";

      /// <summary>
      /// 予約回数テーブル
      /// </summary>
      public const string 予約回数 = "予約回数";

      /// <summary>
      /// 最後の予約テーブル
      /// </summary>
      public const string 最後の予約 = "最後の予約";

      /// <summary>
      /// 予約総額テーブル
      /// </summary>
      public const string 予約総額 = "予約総額";

      /// <summary>
      /// 注文回数テーブル
      /// </summary>
      public const string 注文回数 = "注文回数";

      /// <summary>
      /// 注文総額テーブル
      /// </summary>
      public const string 注文総額 = "注文総額";

      /// <summary>
      /// 売上合計テーブル
      /// </summary>
      public const string 売上合計 = "売上合計";
      #endregion

      #region コールテーブル

      /// <summary>
      /// 着信日時テーブル
      /// </summary>
      public const string CallHistoryDateTime = "着信日時";

      /// <summary>
      /// 曜日テーブル
      /// </summary>
      public const string 曜日 = "曜日";

      // 電話番号については TelNoName 参照

      /// <summary>
      /// 顧客テーブル
      /// </summary>
      public const string 顧客 = "顧客";

      /// <summary>
      /// 顧客分類テーブル
      /// </summary>
      public const string 顧客分類 = "顧客分類";
      
      /// <summary>
      /// 顧客着信回数テーブル
      /// </summary>
      public const string 顧客着信回数 = "顧客着信回数";

      /// <summary>
      /// スタッフテーブル
      /// </summary>
      public const string スタッフ = "スタッフ";

      // 備考については メモ 参照

      #endregion

      #region 予約テーブル

      /// <summary>
      /// 予約日時テーブル
      /// </summary>
      public const string 予約日時 = "予約日時";

      /// <summary>
      /// 終了時刻テーブル
      /// </summary>
      public const string 終了時刻 = "終了時刻";

      // 曜日については 曜日 参照
      // 店舗については 店舗 参照
      // 顧客については 顧客 参照
      // 電話番号については TelNoName 参照
      // スタッフについては スタッフ 参照
      /// <summary>
      /// コーステーブル
      /// </summary>
      public const string コース = "コース";

      /// <summary>
      /// 部屋テーブル
      /// </summary>
      public const string 部屋 = "部屋";

      #endregion

      #region 予約・コーステーブル

      /// <summary>
      /// コース名テーブル
      /// </summary>
      public const string コース名 = "コース名";

      /// <summary>
      /// 時間(分)テーブル
      /// </summary>
      public const string 時間_分 = "時間(分)";

      /// <summary>
      /// 料金テーブル
      /// </summary>
      public const string 料金 = "料金";

      #endregion

      #region 予約・部屋テーブル

      /// <summary>
      /// 名称テーブル
      /// </summary>
      public const string 名称 = "名称";

      /// <summary>
      /// 座席数テーブル
      /// </summary>
      public const string 座席数 = "座席数";

      #endregion

      #region 注文テーブル

      /// <summary>
      /// 注文番号テーブル
      /// </summary>
      public const string 注文番号 = "注文番号";

      /// <summary>
      /// 注文日テーブル
      /// </summary>
      public const string 注文日 = "注文日";

      // 店舗については 店舗 参照
      // 顧客については 顧客 参照
      // 電話番号については TelNoName 参照
      /// <summary>
      /// ドライバーテーブル
      /// </summary>
      public const string ドライバー = "ドライバー";

      /// <summary>
      /// 小計テーブル
      /// </summary>
      public const string 小計 = "小計";

      /// <summary>
      /// 税率テーブル
      /// </summary>
      public const string 税率 = "税率";

      /// <summary>
      /// 消費税テーブル
      /// </summary>
      public const string 消費税 = "消費税";

      /// <summary>
      /// 合計テーブル
      /// </summary>
      public const string 合計 = "合計";

      // 備考については メモ 参照
      /// <summary>
      /// 明細バンドテーブル
      /// </summary>
      public const string Band明細 = "明細";

      #endregion

      #region 注文・明細テーブル

      /// <summary>
      /// 商品テーブル
      /// </summary>
      public const string 商品 = "商品";

      /// <summary>
      /// 単価テーブル
      /// </summary>
      public const string 単価 = "単価";

      /// <summary>
      /// 数量テーブル
      /// </summary>
      public const string 数量 = "数量";

      /// <summary>
      /// 金額テーブル
      /// </summary>
      public const string 金額 = "金額";

      /// <summary>
      /// 備考テーブル
      /// </summary>
      public const string 備考 = "備考";

      #endregion

      #region 注文・明細テーブル

      /// <summary>
      /// 現在の在庫テーブル
      /// </summary>
      public const string 現在の在庫 = "現在の在庫";

      #endregion

      #region 商品テーブル

      /// <summary>
      /// 商品名テーブル
      /// </summary>
      public const string 商品名 = "商品名";

      /// <summary>
      /// 在庫テーブル
      /// </summary>
      public const string 在庫 = "在庫";

      /// <summary>
      /// 前月売上テーブル
      /// </summary>
      public const string 前月売上 = "前月売上";

      /// <summary>
      /// 今月売上テーブル
      /// </summary>
      public const string 今月売上 = "今月売上";

      /// <summary>
      /// 前月比テーブル
      /// </summary>
      public const string 前月比 = "前月比(日数割)";

      // 単価については 単価 参照

      #endregion

      #region 在庫テーブル

      /// <summary>
      /// 仕入日テーブル
      /// </summary>
      public const string 仕入日 = "仕入日";

      // 商品については 商品 参照
      // 数量については 数量 参照

      #endregion

      #region 案件テーブル

      /// <summary>
      /// 案件ID等テーブル
      /// </summary>
      public const string 案件ID = "案件ID";

      /// <summary>
      /// 案件名テーブル
      /// </summary>
      public const string 案件名 = "案件名";

      // 店舗については 店舗 参照
      /// <summary>
      /// 進捗テーブル
      /// </summary>
      public const string 進捗 = "進捗";

      // 金額については 金額 参照
      // 顧客については 顧客 参照
      /// <summary>
      /// 確度テーブル
      /// </summary>
      public const string 確度 = "確度";

      /// <summary>
      /// 担当者テーブル
      /// </summary>
      public const string 担当者 = "担当者";

      /// <summary>
      /// 対応回数テーブル
      /// </summary>
      public const string 対応回数 = "対応回数";

      /// <summary>
      /// コメントバンドテーブル
      /// </summary>
      public const string Bandコメント = "コメント";

      /// <summary>
      /// 日付テーブル
      /// </summary>
      public const string 日付 = "日付";

      /// <summary>
      /// コメントテーブル
      /// </summary>
      public const string コメント = "コメント";

      #endregion

      #region 案件・進捗テーブル

      /// <summary>
      /// No.テーブル
      /// </summary>
      public const string No_ = "No.";

      /// <summary>
      /// 進捗名テーブル
      /// </summary>
      public const string 進捗名 = "進捗名";

      /// <summary>
      /// 売上対象テーブル
      /// </summary>
      public const string 売上対象 = "売上対象";

      /// <summary>
      /// 前月合計テーブル
      /// </summary>
      public const string 前月合計 = "前月合計";

      /// <summary>
      /// 今月合計テーブル
      /// </summary>
      public const string 今月合計 = "今月合計";

      #endregion

      #region 問い合わせテーブル

      /// <summary>
      /// 受付日テーブル
      /// </summary>
      public const string 受付日 = "受付日";

      // 店舗については 店舗 参照
      // 顧客については 顧客 参照
      // 電話番号については TelNoName 参照
      /// <summary>
      /// 種類テーブル
      /// </summary>
      public const string 種類 = "種類";

      /// <summary>
      /// 内容テーブル
      /// </summary>
      public const string 内容 = "内容";

      // 備考については メモ 参照
      // 担当者については 担当者 参照

      /// <summary>
      /// 問い合わせ種類: 質問
      /// </summary>
      public const string Inquiry質問 = "質問";

      /// <summary>
      /// 問い合わせ種類: 要望
      /// </summary>
      public const string Inquiry要望 = "要望";

      /// <summary>
      /// 問い合わせ種類: クレーム
      /// </summary>
      public const string Inquiryクレーム = "クレーム";

      #endregion

      private static readonly UtilitiesLib.Log.Logger Log = UtilitiesLib.Log.Logger.Get( nameof( DbCreator ) );

      /// <summary>
      /// The order of this array matters: GetFormatContent finds a status by its index here and
      /// compares the progress field against index plus one. ProjectStatusDefault is a const, so it
      /// can be used here even though it is declared below.
      /// </summary>
      static readonly string[] ProjectStatusValues =
      {
         ProjectStatusDefault,
         "受注", "入金済", "失注"
      };
      /// <summary>
      /// The default status, placed first in ProjectStatusValues, so its position plus one is 1.
      /// </summary>
      private const string ProjectStatusDefault = "営業中";

      private readonly UiGlobal _uiGlobal;

      /// <summary>
      /// When set and non-empty, this replaces both the default document folder and the default
      /// local database folder.
      /// </summary>
      public static string CustomDefaultFolder { get; set; }

      /// <summary>
      /// Returns the override if one is set, otherwise a folder named after the application under
      /// the user's Personal (Documents) folder. The folder is not created here.
      /// </summary>
      public static string GetDefaultDocumentFolder()
      {
         if ( !string.IsNullOrEmpty( CustomDefaultFolder ) ) {
            return CustomDefaultFolder;
         }
         return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ),
                              MainInfo.AppName );
      }

      /// <summary>
      /// CreateDirectory swallows its failures, so the returned path may not exist if creation
      /// failed.
      /// </summary>
      public static string GetOrCreateDefaultDocumentFolder()
      {
         var path = GetDefaultDocumentFolder();
         CreateDirectory( path );
         return path;
      }

      /// <summary>
      /// Uses the same override rule as the document folder, but falls back to an application-named
      /// folder directly under the user profile.
      /// </summary>
      public static string GetDefaultLocalDbFolder()
      {
         if ( !string.IsNullOrEmpty( CustomDefaultFolder ) ) {
            return CustomDefaultFolder;
         }
         return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ),
                              MainInfo.AppName );
      }

      /// <summary>
      /// As with the document folder, a failed creation is not reported and the path is returned
      /// anyway.
      /// </summary>
      public static string GetOrCreateDefaultLocalDbFolder()
      {
         var path = GetDefaultLocalDbFolder();
         CreateDirectory( path );
         return path;
      }

      /// <summary>
      /// Runs the creation dialog modally. After OK it clears the target paths, creates the
      /// database, deletes it again on failure and shows the reason, or opens the new setting file
      /// in the main window on success.
      /// </summary>
      public void Start( MainWindow mainWindow )
      {
         // The folder is made before the dialog opens, so the dialog is offered a folder that
         // already exists.
         var defaultFolder = GetOrCreateDefaultLocalDbFolder();

         var window = new DbCreationWindow( _uiGlobal, defaultFolder ) { Owner = mainWindow };
         window.ShowDialog();
         // Closing or cancelling the dialog leaves the disk untouched.
         if ( !window.IsOk ) {
            return;
         }

         var data = window.Data;
         // Any folder or setting file already at the chosen paths is removed first, so creation
         // starts from empty paths.
         DeleteDb( data );
         // A null result means success; any other value is a message meant for the user.
         var error = CreateDb( data, _uiGlobal.TelNoSplitter, _uiGlobal.WindowChecker );
         if ( error != null ) {
            // データベースを削除
            DeleteDb( data );
            // エラー表示
            _uiGlobal.ShowMessage( "データベースの作成に失敗しました。\n原因: " + error );
            return;
         }

         // 開く
         mainWindow.OpenDbFile( data.DbSettingPath );
      }

      /// <summary>
      /// Deletes a folder with all its contents, or a single file, whichever exists at the path. It
      /// also returns true when nothing exists there. It returns false only when one of the four
      /// caught exception types is thrown; any other exception propagates.
      /// </summary>
      private static bool DeletePath( string path )
      {
         try {
            if ( Directory.Exists( path ) ) {
               Directory.Delete( path, true );
            }
            else if ( File.Exists( path ) ) {
               File.Delete( path );
            }
            return true;
         }
         catch ( ArgumentException )
         {
         }
         catch ( NotSupportedException )
         {
         }
         catch ( IOException )
         {
         }
         catch ( UnauthorizedAccessException )
         {
         }
         return false;
      }

      /// <summary>
      /// Returns true when the folder already existed or was created. It returns false when an
      /// argument, unsupported-path, I/O or access error is thrown.
      /// </summary>
      private static bool CreateDirectory( string dir )
      {
         try {
            if ( !Directory.Exists( dir ) ) {
               Directory.CreateDirectory( dir );
            }
            return true;
         }
         catch ( ArgumentException )
         {
         }
         catch ( NotSupportedException )
         {
         }
         catch ( IOException )
         {
         }
         catch ( UnauthorizedAccessException )
         {
         }
         return false;
      }

      /// <summary>
      /// Removes the data subfolder and then the setting file. Both results are ignored, so
      /// anything that cannot be deleted is left in place without a report.
      /// </summary>
      public static void DeleteDb( DbCreationData data )
      {
         DeletePath( data.DbSubFolder );
         DeletePath( data.DbSettingPath );
      }

      /// <summary>
      /// Creates an empty shared database under info's base directory only when no database exists
      /// there yet. It returns null both when one already exists and after a successful creation.
      /// Otherwise it returns the error message from preparing the parent directory or from
      /// RemakeDbBaseDir.
      /// </summary>
      public static string PrepareShareDb( ShareDbInfo info )
      {
         var serializer = MainContainer.CreateDataSerializer( info.GetDbBaseDir() );
         // The serializer built for the base directory is used first to test for an existing
         // database and later to create the new one.
         if ( DataStore.ExistDb( serializer ) ) {
            return null; // 既に作成済み
         }
         var message = info.PrepareParentDir();
         if ( message != null ) {
            return message;
         }

         // Runs only after the parent directory step succeeded; a non-null result is passed back
         // unchanged.
         message = info.RemakeDbBaseDir();
         if ( message != null ) {
            return message;
         }

         // The container is created with the standard restriction and closed right away; no tables
         // or settings are added here.
         var restriction = Restriction.GetStandard();
         var container = MainContainer.CreateDatabase( info.DbId, serializer, restriction, null, null );
         container.Close( true );
         return null;
      }

      /// <summary>
      /// Entry point for callers that supply their own creation data. In batch mode the window
      /// checker is null; a using statement with a null resource simply skips Dispose. Otherwise a
      /// checker is created and disposed after creation. No telephone splitter is passed, and the
      /// method returns true only when CreateDb reports no error.
      /// </summary>
      public static bool CreateDbCustom( DbCreationData data, bool batchMode )
      {
         using ( var windowChecker = batchMode ? null : new WindowChecker() ) {
            return CreateDb( data, null, windowChecker ) == null;
         }
      }

      /// <summary>
      /// Runs the internal creation inside the DebugSetting.StopDbActionDelay scope. Serialization,
      /// I/O and access exceptions are logged and turned into one generic message. Any other
      /// exception type propagates to the caller.
      /// </summary>
      private static string CreateDb( DbCreationData data, InfoBase.TelNoSplitter splitter, WindowChecker windowChecker )
      {
         try {
            using ( DebugSetting.StopDbActionDelay() ) {
               return CreateDbInternal( data, splitter, windowChecker );
            }
         }
         catch ( Exception e ) when ( e is SerializingException || e is IOException || e is UnauthorizedAccessException )
         {
            App.WriteErrorLog( "DB作成エラー", e );
            // The user only sees this fixed text; the exception details go to the error log.
            return "DB作成時の想定外のエラーです。";
         }
      }

      /// <summary>
      /// Has two phases: PrepareDbFile must succeed and hand over the open lock before
      /// CreateDbFiles fills the database.
      /// </summary>
      private static string CreateDbInternal( DbCreationData data, InfoBase.TelNoSplitter splitter, WindowChecker windowChecker )
      {
         var message = PrepareDbFile( data.DbSubFolder, data.DbSettingPath, out var dataFileLock );
         if ( message != null ) {
            return message;
         }

         return CreateDbFiles( data, dataFileLock, splitter, windowChecker );
      }

      /// <summary>
      /// Creates the subfolder, saves a fresh DbSettingFile as XML to settingPath, then opens that
      /// file through DataFileLock to check that it can be used. Each failure removes what the
      /// earlier steps created and returns a message naming the path. On success the message is
      /// null and dataFileLock holds the open lock for the caller.
      /// </summary>
      public static string PrepareDbFile( string subFolder, string settingPath, out DataFileLock dataFileLock )
      {
         // The out parameter is set before any early return, so every failure path leaves it null.
         dataFileLock = null;
         // ディレクトリ作成
         if ( !CreateDirectory( subFolder ) ) {
            return "フォルダが作成できません: " + subFolder;
         }
         // 設定ファイル作成
         if ( !XmlUtility.SaveObject( DbSettingFile.Create(), settingPath ) ) {
            // The setting file could not be written, so only the just-created folder needs
            // removing.
            FileUtility.SafeDeleteDirectory( subFolder );
            return "ファイルが作成できません: " + settingPath;
         }
         // 設定ファイルを開けるかどうか
         dataFileLock = new DataFileLock( settingPath, true, false, true );
         if ( !dataFileLock.IsSuccess ) {
            // The lock that failed to open is disposed and the out value is cleared, so the caller
            // never receives a lock that is not usable.
            dataFileLock.Dispose();
            dataFileLock = null;
            FileUtility.SafeDeleteDirectory( subFolder );
            FileUtility.SafeDeleteFile( settingPath );
            return "ファイルにアクセス出来ません: " + settingPath;
         }

         return null;
      }

      /// <summary>
      /// The lock is passed to a MainContainer with the given restriction, or the standard one when
      /// data has none. SetupBatch runs before data creation and CompleteLoad runs after it, both
      /// inside the using, so the container is disposed even if creation throws.
      /// RestrictionException becomes a logged message; other exceptions go up to CreateDb.
      /// </summary>
      private static string CreateDbFiles( DbCreationData data,
                                           DataFileLock dataFileLock, InfoBase.TelNoSplitter splitter,
                                           WindowChecker windowChecker )
      {
         try {
            // コンテナ初期化
            var restriction = data.Restriction ?? Restriction.GetStandard();
            using ( var mainContainer = new MainContainer( dataFileLock, restriction, splitter, windowChecker ) ) {
               mainContainer.SetupBatch();
               // データ生成
               CreateDbData( mainContainer, data, true, false );
               // データベース完成
               mainContainer.Db.CompleteLoad( true );
            }

            return null;
         }
         catch ( RestrictionException e ) {
            App.WriteErrorLog( "CreateDbFiles error", e );
            return "データ生成時の想定外のエラーです。";
         }
      }

      /// <summary>
      /// Tables are created first because every later step finds fields by name in the created
      /// tables. The settings steps all run under one access lock. The custom action runs
      /// afterwards, outside the lock, on the finished schema. The returned CreationSetting is the
      /// object CreateTables worked with, including the names it recorded.
      /// </summary>
      public static CreationSetting CreateDbData( MainContainer mainContainer, DbCreationData data, bool saveToDataStore, bool isDemo )
      {
         var creationSetting = new CreationSetting( data );
         var db = mainContainer.Db;

         CreateTables( db, creationSetting );

         using ( db.BeginAccessLock() ) {
            // デフォルト設定
            var globalSettingManager = mainContainer.GlobalSettingManager;
            var globalSetting = globalSettingManager.GetContent( null );
            // Long text is hidden by default; IME auto mode follows the creation setting.
            globalSetting.IsDefaultLongTextHidden = true;
            globalSetting.UseImeAutoMode = creationSetting.UseImeAutoMode;
            globalSettingManager.SetSettingData( globalSetting, false );

            // 絞込み初期値
            SetFilter( db, mainContainer.FilterKeeper, creationSetting );

            // レイアウト初期値
            SetLayout( db, mainContainer.LayoutKeeper, creationSetting );

            // GetTableLayoutContent returns null when no table produced a layout; in that case the
            // manager's content is not replaced.
            var tableLayoutContent = GetTableLayoutContent( db, creationSetting, isDemo );
            if ( tableLayoutContent != null ) {
               mainContainer.TableLayoutManager.SetContent( tableLayoutContent );
            }
            var formatContent = GetFormatContent( db, creationSetting, isDemo );
            if ( formatContent != null ) {
               mainContainer.ConditionalFormattingManager.SetContent( formatContent );
            }

            // CTI
            if ( creationSetting.UseCti ) {
               // The setting is built from whichever tables were created.
               var ctiSetting = GetCtiSetting( db, creationSetting );
               // File creation saves the setting in the data store; otherwise it is only applied
               // to the container's CTI manager.
               if ( saveToDataStore ) {
                  ctiSetting.Save( mainContainer.DataStore );
               }
               else {
                  mainContainer.CtiManager.SetSetting( ctiSetting );
               }
            }
         }

         // Optional hook on the creation data; it receives the database after all tables and
         // settings exist.
         data.CustomAction?.Invoke( db );

         return creationSetting;
      }

      /// <summary>
      /// Builds conditional formatting rules per table. Customer class values get background
      /// colours, complaint inquiries get red text with the first font flag set, and in demo mode
      /// paid and lost projects get green and red text. AddItemList leaves out tables whose rule
      /// list is empty. The result is never null, but its array can be empty.
      /// </summary>
      private static ConditionalFormattingSetContent GetFormatContent( IDatabase db, CreationSetting creationSetting, bool isDemo )
      {
         var list = new List<ConditionalFormattingTableItemListContent>();
         // Local helper that appends one table's rules to the outer list, keyed by table Id.
         void AddItemList( ITable table, List<ConditionalFormattingTableItemContent> itemList )
         {
            if ( itemList.Count == 0 ) {
               return;
            }
            var itemListContent = new ConditionalFormattingTableItemListContent {
                  Table = table.Id.Value,
                  Items = itemList.ToArray()
            };
            list.Add( itemListContent );
         }

         #region 会員種別

         if ( creationSetting.HasTable( CreationTable.Customer ) ) {
            var customerTable = creationSetting.GetTable( db, CreationTable.Customer );
            var itemList = new List<ConditionalFormattingTableItemContent>();

            // 分類
            var classField = customerTable.FindRootField( 分類 );
            // Each rule is an equality test of 分類 against one value from the customer class value
            // list. The colours are stored as colour code strings.
            if ( classField != null ) {
               var item = GetConditionalFormattingItem( classField );
               item.Condition.SimpleCondition.ValueStr = "特別会員";
               item.Format.Background = UiExtentions.GetColorCode( Colors.Yellow );
               itemList.Add( item );
            }
            if ( classField != null ) {
               var item = GetConditionalFormattingItem( classField );
               item.Condition.SimpleCondition.ValueStr = "会員";
               item.Format.Background = UiExtentions.GetColorCode( Colors.GreenYellow );
               itemList.Add( item );
            }
            if ( classField != null ) {
               var item = GetConditionalFormattingItem( classField );
               item.Condition.SimpleCondition.ValueStr = "未会員";
               item.Format.Background = UiExtentions.GetColorCode( Colors.LightGray );
               itemList.Add( item );
            }

            AddItemList( customerTable, itemList );
         }

         #endregion

         #region 問い合わせ

         if ( creationSetting.HasTable( CreationTable.Inquiry ) ) {
            var inquiryTable = creationSetting.GetTable( db, CreationTable.Inquiry );
            var itemList = new List<ConditionalFormattingTableItemContent>();

            // The compared value is the same Inquiryクレーム constant that the inquiry type value list
            // uses.
            var typeField = inquiryTable.FindRootField( 種類 );
            if ( typeField != null ) {
               var item = GetConditionalFormattingItem( typeField );
               item.Condition.SimpleCondition.ValueStr = Inquiryクレーム;
               item.Format.Font = new[] { true, false };
               item.Format.Foreground = UiExtentions.GetColorCode( Colors.Red );
               itemList.Add( item );
            }

            AddItemList( inquiryTable, itemList );
         }

         #endregion

         #region 案件

         // Needs demo mode and both project tables, because the progress field is a link to the
         // progress table.
         if ( isDemo &&
              creationSetting.HasTable( CreationTable.Project ) &&
              creationSetting.HasTable( CreationTable.ProjectProgress ) ) {
            var projectTable = creationSetting.GetTable( db, CreationTable.Project );
            var itemList = new List<ConditionalFormattingTableItemContent>();


            var progressField = projectTable.FindRootField( 進捗 );
            if ( progressField != null ) {
               var progressList = ProjectStatusValues.ToList();

               // The progress field is compared as a number: the status position in
               // ProjectStatusValues plus one. 入金済 is at index 2, so it matches 3; 失注 is at index
               // 3, so it matches 4. Reordering ProjectStatusValues changes which progress values
               // get coloured.
               var num = progressList.IndexOf( "入金済" );
               if ( num >= 0 ) {
                  var item = GetConditionalFormattingItem( progressField );
                  item.Condition.SimpleCondition.ValueLong = num + 1;
                  item.Format.Foreground = UiExtentions.GetColorCode( Colors.Green );
                  itemList.Add( item );
               }

               var num2 = progressList.IndexOf( "失注" );
               if ( num2 >= 0 ) {
                  var item = GetConditionalFormattingItem( progressField );
                  item.Condition.SimpleCondition.ValueLong = num2 + 1;
                  item.Format.Foreground = UiExtentions.GetColorCode( Colors.Red );
                  itemList.Add( item );
               }
            }

            AddItemList( projectTable, itemList );
         }

         #endregion

         return new ConditionalFormattingSetContent {
            TableItemLists = list.ToArray()
         };
      }

      /// <summary>
      /// Builds an enabled equality rule on one field with an empty cell format. The compared value
      /// type is the field's actual data type. Callers fill in the compared value and the colours
      /// or font.
      /// </summary>
      private static ConditionalFormattingTableItemContent GetConditionalFormattingItem( IField field )
      {
         return new ConditionalFormattingTableItemContent {
            IsEnabled = true,
            Field = field.Id.Value,
            Condition = new ConditionBundleContent {
                  SimpleCondition = new SimpleConditionContent {
                     Field = field.Id.Value,
                     CompareType = SimpleConditionCompareType.Equals,
                     ValueType = field.GetActualDataType()
                  },
            },
            Format = new CellFormatContent(),
         };
      }

      /// <summary>
      /// Builds a base layout and named layouts for each table. The customer base layout is based
      /// on the 名前 field. Projects get one filter per progress name. Reservations and orders get a
      /// demo aggregate as their base layout. Call history is sorted newest first. Shop filters are
      /// appended wherever a shop field exists. Outside demo mode named layouts are dropped.
      /// Returns null when no table contributed anything.
      /// </summary>
      private static TableLayoutContent GetTableLayoutContent( IDatabase db, CreationSetting creationSetting, bool isDemo )
      {
         var list = new List<TableLayoutContent.TableContent>();
         // Layout Ids start from the current UTC ticks and are incremented through ref for every
         // named layout, so Ids are distinct and increasing within one run.
         long layoutId = DateTime.UtcNow.Ticks;
         // hasShop gates every shop filter. setShopFilter records whether a table built through
         // AddLayoutInternal already received named layouts.
         var hasShop = creationSetting.HasTable( CreationTable.Shop );
         var setShopFilter = false;

         #region 顧客一覧

         if ( creationSetting.HasTable( CreationTable.Customer ) ) {
            var customerTable = creationSetting.GetTable( db, CreationTable.Customer );
            var nameField = customerTable.FindRootField( 名前 );

            // Without a 名前 field the customer table has no base layout, but it can still be
            // registered through its named layouts.
            var layoutContent = nameField == null
                                   ? null
                                   : new TableLayoutContent.LayoutContent {
                                      FieldLayout = DataGridFieldLayoutContent.Create( nameField )
                                   };
            layoutContent?.SetBaseLayout();

            // GetCustomerNamedLayouts advances layoutId through ref, so later tables continue the
            // sequence.
            AddTableLayoutContent(
                                  new TableLayoutContent.TableContent {
                                     Table = customerTable.Id.Value,
                                     BaseLayout = layoutContent,
                                     NamedLayouts = GetCustomerNamedLayouts( customerTable, ref layoutId )
                                  } );
         }

         #endregion

         #region 案件一覧

         if ( creationSetting.HasTable( CreationTable.Project ) ) {
            // 進捗別フィルター
            var namedLayoutList = GetProgressNameNamedLayoutList( creationSetting.GetTable( db, CreationTable.Project ),
                                                                  ref layoutId );

            // The progress filters go first in the list; GetShopFilterNamedLayouts appends the
            // shop filters to the same list.
            AddLayoutInternal( CreationTable.Project, namedLayoutList );
         }

         #endregion

         #region 予約一覧

         if ( creationSetting.HasTable( CreationTable.Reservation ) ) {
            AddLayoutInternal( CreationTable.Reservation );
         }

         #endregion

         #region 注文一覧

         if ( creationSetting.HasTable( CreationTable.Order ) ) {
            AddLayoutInternal( CreationTable.Order );

         }

         #endregion

         #region 着信一覧

         if ( creationSetting.HasTable( CreationTable.CallHistory ) ) {
            var callHistoryTable = creationSetting.GetTable( db, CreationTable.CallHistory );
            var dateTimeField = callHistoryTable.FindRootField( CallHistoryDateTime );
            // The call history table is registered only when its date and time field exists.
            if ( dateTimeField != null ) {
               var layoutContent = new TableLayoutContent.LayoutContent {
                     Sort = DataGridSortContent.CreateSort( dateTimeField, System.ComponentModel.ListSortDirection.Descending )
               };
               layoutContent.SetBaseLayout();

               // 店舗フィルターの追加
               var namedLayouts = setShopFilter
                                     ? null
                                     : GetShopFilterNamedLayouts( hasShop, callHistoryTable, ref layoutId );

               AddTableLayoutContent(
                                     new TableLayoutContent.TableContent {
                                        Table = callHistoryTable.Id.Value,
                                        BaseLayout = layoutContent,
                                        NamedLayouts = namedLayouts
                                     } );
            }
         }

         #endregion

         // No table qualified, so the caller keeps the layout manager's existing content.
         if ( list.Count <= 0 ) {
            return null;
         }
         return new TableLayoutContent {
            Tables = list.ToArray()
         };

         // Outside demo mode named layouts are discarded. A table that had only named layouts and
         // no base layout is then not registered at all.
         void AddTableLayoutContent( TableLayoutContent.TableContent tableContent )
         {
            if ( !isDemo ) {
               tableContent.NamedLayouts = null;
            }

            // 基本レイアウトか名前付きレイアウトがある場合のみ登録
            if ( tableContent.BaseLayout != null || tableContent.NamedLayouts != null ) {
               list.Add( tableContent );
            }
         }

         // The base layout carries DemoData's aggregate for the table type when one exists. Shop
         // filters are merged into any progress layouts passed in. setShopFilter is set whenever
         // named layouts resulted, even in non-demo mode where AddTableLayoutContent later
         // discards them.
         void AddLayoutInternal( CreationTable tableType, List<TableLayoutContent.LayoutContent> namedLayoutList = null )
         {
            var table = creationSetting.GetTable( db, tableType );
            var tableLayoutContent = new TableLayoutContent.TableContent {
                  Table = table.Id.Value,
            };
            var aggregateContent = DemoData.GetAggregateContent( tableType, db );
            if ( aggregateContent != null ) {
               var layoutContent = new TableLayoutContent.LayoutContent { Aggregate = aggregateContent };
               layoutContent.SetBaseLayout();
               tableLayoutContent.BaseLayout = layoutContent;
            }
            var layouts = GetShopFilterNamedLayouts( hasShop, table, ref layoutId, namedLayoutList );
            if ( layouts != null ) {
               tableLayoutContent.NamedLayouts = layouts;
               setShopFilter = true;
            }
            AddTableLayoutContent( tableLayoutContent );
         }
      }

      /// <summary>
      /// Returns an empty list, not null, when the project table has no 進捗 field.
      /// </summary>
      private static List<TableLayoutContent.LayoutContent> GetProgressNameNamedLayoutList( ITable projectTable, ref long layoutId )
      {
         var list = new List<TableLayoutContent.LayoutContent>();

         var progressField = projectTable.FindRootField( 進捗 );
         if ( progressField != null ) {
            var progressList = DemoData.GetProjectProgressNames();

            var fieldId = progressField.Id;
            // Each progress name becomes a filter on record number position plus one. For example,
            // the second name matches record 2 and is labelled "[進捗] 2.<name>".
            for ( int progress = 0; progress < progressList.Length; progress++ ) {
               string progressName = progressList[progress];
               var condition = ConditionContent.Create( projectTable.Id, fieldId, FilterOperator.Equals );
               condition.Records = new[] { progress + 1 };
               list.Add(
                        new TableLayoutContent.LayoutContent {
                           Id = layoutId++,
                           Name = $"[進捗] {progress + 1}.{progressName}",
                           Filter = FilterContent.CreateRoot( condition )
                        } );
            }
         }

         return list;
      }

      /// <summary>
      /// とりあえず店舗で見る情報を充実させるためフィルターを作る
      /// </summary>
      private static TableLayoutContent.LayoutContent[] GetShopFilterNamedLayouts( bool hasShop, ITable table, ref long layoutId,
                                                                                   List<TableLayoutContent.LayoutContent> namedLayoutList = null )
      {
         // When the caller passes a list, the shop layouts are appended to it, so that list is
         // changed in place and its existing entries stay first.
         if ( namedLayoutList == null ) {
            namedLayoutList = new List<TableLayoutContent.LayoutContent>();
         }

         if ( hasShop ) {
            var shopField = table.FindRootField( 店舗 );
            if ( shopField != null ) {
               var shopNames = DemoValues.GetShopNames();

               var fieldId = shopField.Id;
               // One filter per demo shop name, matching shop record index plus one. For example,
               // the first shop name matches record 1 and is labelled "[店舗] <name>".
               for ( int shop = 0; shop < shopNames.Length; shop++ ) {
                  string shopName = shopNames[shop];
                  var condition = ConditionContent.Create( table.Id, fieldId, FilterOperator.Equals );
                  condition.Records = new[] { shop + 1 };
                  namedLayoutList.Add(
                                      new TableLayoutContent.LayoutContent {
                                         Id = layoutId++,
                                         Name = "[店舗] " + shopName,
                                         Filter = FilterContent.CreateRoot( condition )
                                      } );
               }
            }
         }

         // Null rather than an empty array, which callers use as "no named layouts".
         if ( namedLayoutList.Count <= 0 ) {
            return null;
         }

         return namedLayoutList.ToArray();
      }

      /// <summary>
      /// とりあえず顧客で見る情報を充実させるためフィルターを作る
      /// </summary>
      private static TableLayoutContent.LayoutContent[] GetCustomerNamedLayoutsOld( ITable customer, ref long layoutId )
      {
         // Builds up to three filters: customers whose call count is not "0", customers in either
         // member class, and customers born in months 6 to 8. Each filter depends on its field
         // existing. Returns null when none were built.
         var list = new List<TableLayoutContent.LayoutContent>();

         var callCountField = customer.FindRootField( 着信回数 );
         if ( callCountField != null ) {
            var condition = ConditionContent.Create( customer.Id, callCountField.Id, FilterOperator.NotEquals );
            condition.Text = "0";
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "着信あり",
                        Filter = FilterContent.CreateRoot( condition )
                     } );
         }

         var pointField = customer.FindRootField( 分類 );
         if ( pointField != null ) {
            var condition = ConditionContent.Create( customer.Id, pointField.Id, FilterOperator.Equals );
            condition.ComboStrings = new[] { "特別会員", "会員" };
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "会員",
                        Filter = FilterContent.CreateRoot( condition )
                     } );
         }

         var 誕生月Field = customer.FindRootField( 誕生月 );
         if ( 誕生月Field != null ) {
            // Range uses Text as the lower bound and TextSub as the upper bound, covering June to
            // August.
            var condition = ConditionContent.Create( customer.Id, 誕生月Field.Id, FilterOperator.Range );
            condition.Text = "6";
            condition.TextSub = "8";
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "夏生まれ",
                        Filter = FilterContent.CreateRoot( condition )
                     } );
         }

         if ( list.Count <= 0 ) {
            return null;
         }

         return list.ToArray();
      }

      /// <summary>
      /// とりあえず顧客で見る情報を充実させるためフィルターを作る
      /// </summary>
      private static TableLayoutContent.LayoutContent[] GetCustomerNamedLayouts( ITable customer, ref long layoutId )
      {
         // The first layout only turns off fixed field order. A フリガナ ascending sort, a 特別会員-only
         // filter and an aggregate layout follow when their fields or items exist.
         var list = new List<TableLayoutContent.LayoutContent>();

         list.Add(
                  new TableLayoutContent.LayoutContent {
                     Id = layoutId++,
                     Name = "フィールド固定なし",
                     FieldLayout = new DataGridFieldLayoutContent {
                        HasFieldOrder = false
                     }
                  } );

         var phoneticField = customer.FindRootField( フリガナ );
         if ( phoneticField != null ) {
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "フリガナ順",
                        Sort = DataGridSortContent.CreateSort( phoneticField, System.ComponentModel.ListSortDirection.Ascending )
                     } );
         }

         var pointField = customer.FindRootField( 分類 );
         if ( pointField != null ) {
            var condition = ConditionContent.Create( customer.Id, pointField.Id, FilterOperator.Equals );
            condition.ComboStrings = new[] { "特別会員" };
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "特別会員のみ",
                        Filter = FilterContent.CreateRoot( condition )
                     } );
         }

         // 集計
         var aggregateItemList = new List<AggregateItemContent>();
         // The aggregate layout is added only when at least one matching count or total field
         // exists on the customer table.
         GetCustomerAggregateItems( aggregateItemList, customer );
         if ( aggregateItemList.Count > 0 ) {
            list.Add(
                     new TableLayoutContent.LayoutContent {
                        Id = layoutId++,
                        Name = "集計",
                        Aggregate = new AggregateContent {
                           Items = aggregateItemList.ToArray(),
                        },
                     } );
         }

         if ( list.Count <= 0 ) {
            return null;
         }

         return list.ToArray();
      }

      /// <summary>
      /// Adds an average for each count field and a yen-formatted sum for each total field present
      /// on the customer table, in the order inquiries, sales, reservations and orders.
      /// </summary>
      private static void GetCustomerAggregateItems( List<AggregateItemContent> itemList, ITable customer )
      {
         var inquiryCountField = customer.FindRootField( 問い合わせ回数 );
         if ( inquiryCountField != null ) {
            itemList.Add( DemoData.GetAvgAggregateItemContent( inquiryCountField ) );
         }

        var 売上Field = customer.FindRootField( 売上合計 );
         if ( 売上Field != null ) {
            itemList.Add( DemoData.GetYenFormatAggregateItemContent( 売上Field, AggregateType.Sum ) );
         }

         var reservationCountField = customer.FindRootField( 予約回数 );
         if ( reservationCountField != null ) {
            itemList.Add( DemoData.GetAvgAggregateItemContent( reservationCountField ) );
         }
         var field = customer.FindRootField( 予約総額 );
         if ( field != null ) {
            itemList.Add( DemoData.GetYenFormatAggregateItemContent( field, AggregateType.Sum ) );
         }

         var orderCountField = customer.FindRootField( 注文回数 );
         if ( orderCountField != null ) {
            itemList.Add( DemoData.GetAvgAggregateItemContent( orderCountField ) );
         }
         field = customer.FindRootField( 注文総額 );
         if ( field != null ) {
            itemList.Add( DemoData.GetYenFormatAggregateItemContent( field, AggregateType.Sum ) );
         }

         // 着信回数
         if ( itemList.Count < 2 ) {
            var callCountField = customer.FindRootField( 着信回数 );
            if ( callCountField != null ) {
               itemList.Insert( 0, DemoData.GetAvgAggregateItemContent( callCountField ) );
            }
         }
      }

      /// <summary>
      /// Builds the reference token used inside calculation formulas, in the form
      /// "records:&lt;table name&gt;!&lt;field name&gt;". The table name comes from
      /// CreationTable.Name(). Callers wrap the token in brackets and may append "/&lt;field&gt;"
      /// to reach a field of the referring records.
      /// </summary>
      public static string GetRefRecords( CreationTable table, string fieldName )
      {
         var tableName = table.Name();
         return $"records:{tableName}!{fieldName}";
      }

      /// <summary>
      /// Derives the CTI popup from which tables exist. Multiple numbers are used when a shop table
      /// exists. Search is on when a customer, staff or valid custom CTI table exists. History is
      /// on when call history exists. Display lines, search entries, history fields and destination
      /// groups then follow these flags.
      /// </summary>
      internal static Cti.CtiSettingData GetCtiSetting( IDatabase db, CreationSetting creationSetting )
      {
         // 基本設定
         var result = new Cti.CtiSettingData {
            UseCti = true,
            UseMultiTelNo = creationSetting.HasTable( CreationTable.Shop ),
         };
         var popup = result.Popup;
         var ctiCustom = creationSetting.CtiCustom;
         popup.UseSearch = creationSetting.HasTable( CreationTable.Customer ) ||
                           creationSetting.HasTable( CreationTable.Staff )||
                           ( ctiCustom?.IsValid() ?? false );
         popup.UseHistory = creationSetting.HasTable( CreationTable.CallHistory );

         // 表示
         foreach ( var line in popup.Display ) {
            switch ( line.Kind ) {
            case CtiDisplayKind.Device:
               line.IsShown = result.UseMultiTelNo;
               break;
            case CtiDisplayKind.TelNumber:
               line.IsShown = true;
               break;
            case CtiDisplayKind.SearchResult:
               line.IsShown = popup.UseSearch;
               break;
            case CtiDisplayKind.SearchResultDisplayField:
               line.IsShown = popup.UseSearch;
               break;
            case CtiDisplayKind.OperationButton:
               line.IsShown = popup.UseSearch;
               break;
            case CtiDisplayKind.CustomNoticeButton:
               line.IsShown = false;
               break;
            case CtiDisplayKind.DateTime:
               line.IsShown = true;
               break;
            default:
               throw new ArgumentOutOfRangeException();
            }
         }

         // 照合
         if ( popup.UseSearch ) {
            var list = new List<SearchSetting>();
            // A valid custom search entry comes first, then customer, then staff; each entry is
            // skipped when its table or setting is absent.
            AddCtiSearchSetting( list, ctiCustom );
            // A customer match shows class, address, building and URL. Reservations, orders and
            // inquiries that link to the customer are used as extra search references.
            AddCtiSearchSetting( list, db, creationSetting, CreationTable.Customer,
                                 new[] { 分類, 住所, 建物など, URL },
                                 new[] { CreationTable.Reservation, CreationTable.Order, CreationTable.Inquiry } );
            AddCtiSearchSetting( list, db, creationSetting, CreationTable.Staff, new[] { スタッフ種別 }, null );
            popup.Search = list.ToArray();
         }

         // 履歴
         if ( popup.UseHistory ) {
            // The date and phone fields are dereferenced without checks. CreateCallHistory always
            // adds both fields, and adds the 店舗 link under the same shop condition used below.
            var callHistoryTable = creationSetting.GetTable( db, CreationTable.CallHistory );
            var dateTimeField = callHistoryTable.FindRootField( CallHistoryDateTime );
            var telField = callHistoryTable.FindRootField( TelNoName );

            var history = popup.History;
            history.HistoryTableId = callHistoryTable.Id;
            history.DateTimeFieldId = dateTimeField.Id;
            history.TelFieldId = telField.Id;
            if ( creationSetting.HasTable( CreationTable.Shop ) ) {
               var destGroupField = callHistoryTable.FindRootField( 店舗 );
               history.DestGroupInputFieldId = destGroupField.Id;
            }
         }

         // 電話番号グループ
         if ( result.UseMultiTelNo ) {
            // Destination groups come from DemoValues filtered by IsValidSetting, and the group Id
            // limit comes from DestGroupIdMax.
            var items = DemoValues.DestGroupInfos.Where( info => info.IsValidSetting() ).Select( info => info.Copy() ).ToArray();
            result.DestGroup = new DestGroupSetting {
               MaxGroupId = DemoValues.DestGroupIdMax,
               Items = items
            };
         }

         return result;
      }

      /// <summary>
      /// Adds nothing unless the custom setting is valid. An empty display field array is stored as
      /// null, and the entry has no destination group field and no references.
      /// </summary>
      private static void AddCtiSearchSetting( ICollection<SearchSetting> list, CtiCustomCreationSetting ctiCustom ) 
      {
         if ( ctiCustom?.IsValid() != true ) {
            return;
         }
         var info = new SearchSetting {
            IsUsed = true,
            SearchTableId = ctiCustom.SearchTable.Id,
            SearchFieldId = ctiCustom.SearchFieldId,
            DisplayFieldIds = ctiCustom.DisplayFieldIds?.Length > 0
                                 ? ctiCustom.DisplayFieldIds
                                 : null, // 表示フィールド
            DestGroupFieldId = FieldId.Empty,                    // 店舗
            References = Array.Empty<SearchReferenceSetting>()   // 追加検索情報
         };
         list.Add( info );
      }

      /// <summary>
      /// Skips tables that were not created. The search key is the table's phone number field.
      /// Display fields are the named ones that exist on the table, or null when none exist. 登録店舗
      /// becomes the destination group field when present.
      /// </summary>
      private static void AddCtiSearchSetting( ICollection<SearchSetting> list, IDatabase db, CreationSetting creationSetting,
                                               CreationTable creationTable, string[] displayFieldNames, CreationTable[] creationTables )
      {
         if ( !creationSetting.HasTable( creationTable ) ) {
            return;
         }
         var searchTable = creationSetting.GetTable( db, creationTable );
         // CreateCustomer and CreateStaff both add this field, so it is used without a null check.
         var telField = searchTable.FindRootField( TelNoName );

         // 表示フィールド
         var displayFieldIds = displayFieldNames == null
                                  ? new FieldId[0]
                                  : displayFieldNames.Select( name => searchTable.FindRootField( name ) ).
                                                      Where( field => field != null ).
                                                      Select( field => field.Id ).
                                                      ToArray();

         // 店舗
         var shopField = searchTable.FindRootField( 登録店舗 );

         // 追加検索情報
         var info = new SearchSetting {
            IsUsed = true,
            SearchTableId = searchTable.Id,
            SearchFieldId = telField.Id,
            DisplayFieldIds = displayFieldIds.Length == 0 ? null : displayFieldIds,
            DestGroupFieldId = shopField != null ? shopField.Id : FieldId.Empty,
            References = GetSearchReferenceSettings( searchTable, creationSetting, creationTables ),
         };

         list.Add( info );
      }

      /// <summary>
      /// For each requested table that was created and links to this table, adds one reference. It
      /// uses the first key of the link dictionary as the result field, the first root field that
      /// can take a phone string, and the table's 店舗 field when present. Null creationTables gives
      /// an empty array.
      /// </summary>
      private static SearchReferenceSetting[] GetSearchReferenceSettings( ITable table,
                                                                          CreationSetting creationSetting, CreationTable[] creationTables )
      {
         if ( creationTables == null ) {
            return Array.Empty<SearchReferenceSetting>();
         }

         var db = table.Db;
         var linkDict = table.GetLinkRefDictionary();
         var list = new List<SearchReferenceSetting>();
         foreach ( var creationTable in creationTables ) {
            if ( !creationSetting.HasTable( creationTable ) ) {
               continue;
            }

            var refTable = creationSetting.GetTable( db, creationTable );
            // Tables with no link field pointing at the search table are skipped.
            if ( !linkDict.TryGetValue( refTable.Id, out var refDict ) || refDict.Count <= 0 ) {
               continue;
            }

            // When no field can take a phone string, the reference gets FieldId.Empty for the
            // phone field.
            var refTelField = refTable.GetRootFields().FirstOrDefault( field => CtiUtility.CanWriteTelString( field, true ) );
            var refShopField = refTable.FindRootField( 店舗 );

            list.Add(
                     new SearchReferenceSetting {
                        IsUsed = true,
                        RefTableId = refTable.Id,
                        SearchResultFieldId = refDict.FirstOrDefault().Key,
                        TelFieldId = refTelField != null ? refTelField.Id : FieldId.Empty,
                        DestGroupFieldId = refShopField != null ? refShopField.Id : FieldId.Empty,
                     } );
         }

         return list.ToArray();
      }


      #region テーブル

      /// <summary>
      /// テーブル作成
      /// </summary>
      /// <param name="db">DB</param>
      /// <param name="setting">作成設定</param>
      internal static void CreateTables( IDatabase db, CreationSetting setting )
      {
         // Runs in three phases, each committed through a transaction opened with an edit lock:
         // value lists, then each table in GetTableItems order, then deferred formulas. The name
         // of each created value list is written back to its item through ValueListName.
         var valueListItems = setting.GetValueListItems();
         if ( valueListItems.Length != 0 ) {
            var transaction = CreateTransaction( db );
            foreach ( var item in valueListItems ) {
               ValueListData valueListData = null;
               // Kinds not listed here leave valueListData null and are skipped without error.
               switch ( item.Creation ) {
               case CreationValueList.Gender:       // 性別
                  valueListData = CreateGenderValueList();
                  break;
               case CreationValueList.BloodType:
                  valueListData = CreateBloodTypeValueList();
                  break;
               case CreationValueList.CustomerClass:
                  valueListData = CreateCustomerClassValueList();
                  break;
               case CreationValueList.ProjectStatus:
                  valueListData = CreateProjectStatusValueList();
                  break;
               case CreationValueList.InquiryType:
                  valueListData = CreateInquiryTypeValueList();
                  break;
               case CreationValueList.StaffKind:
                  valueListData = CreateStaffKindValueList();
                  break;
               case CreationValueList.OrderCount:
                  valueListData = CreateOrderCountValueList();
                  break;
               case CreationValueList.ProjectAccuracy:
                  valueListData = CreateProjectAccuracyValueList();
                  break;
               case CreationValueList.YesNo:
                  valueListData = CreateYesNoValueList();
                  break;
               }
               if ( valueListData != null ) {
                  // The value list name and the item's recorded name are both set from the enum's
                  // Name().
                  valueListData.Name = item.ValueListName = item.Creation.Name();
                  transaction.AddingValueList( valueListData );
               }
            }
            db.Commit( transaction );
         }

         // Each table is built and committed in its own transaction before the next one starts.
         foreach ( var item in setting.GetTableItems() ) {
            var transaction = CreateTransaction( db );
            using ( db.BeginAccessLock() ) {
               var table = transaction.Db.CreateTable();
               table.Name = item.Creation.Name();
               // The creator is given the setting, so the HasTable checks inside each builder see
               // the whole creation plan. The creator is disposed before the name check below.
               using ( var creator = new FieldCreator( table, setting ) ) {
                  switch ( item.Creation ) {
                  case CreationTable.Shop:
                     CreateShop( creator );
                     break;
                  case CreationTable.Staff:
                     CreateStaff( creator );
                     break;
                  case CreationTable.ReservationCourse:
                     CreateReservationCourse( creator );
                     break;
                  case CreationTable.ReservationRoom:
                     CreateReservationPlace( creator );
                     break;
                  case CreationTable.OrderCommodity:
                     CreateOrderCommodity( creator );
                     break;
                  case CreationTable.CommodityStock:
                     CreateCommodityStock( creator );
                     break;
                  case CreationTable.Customer:
                     CreateCustomer( creator );
                     break;
                  case CreationTable.CallHistory:
                     CreateCallHistory( creator, setting.CtiCustom );
                     break;
                  case CreationTable.Reservation:
                     CreateReservation( creator, setting.UseCti );
                     break;
                  case CreationTable.Order:
                     CreateOrder( creator, setting.UseCti, setting.HasOrderDriver );
                     break;
                  case CreationTable.Project:
                     CreateProject( creator );
                     break;
                  case CreationTable.ProjectProgress:
                     CreateProjectProgress( creator );
                     break;
                  case CreationTable.Inquiry:
                     CreateInquiry( creator, setting.UseCti );
                     break;
                  }
               }

               // A table left with an empty name has its edit locks released and is not added. The
               // continue also skips this iteration's Commit.
               if ( string.IsNullOrEmpty( table.Name ) ) {
                  foreach ( var lockNo in transaction.GetLockNos() ) {
                     db.EditUnlockAsync( lockNo );
                  }
                  continue;
               }
               // Records the actual table name on the item.
               item.TableName = table.Name;
               transaction.AddingTable( table );
            }
            db.Commit( transaction );
         }

         // Formulas that referred to a table made later are set now that every table exists.
         foreach ( var group in setting.DeferredFormulas.GroupBy( deferred => deferred.Table.Name ) ) {
            // Grouped by table name, so each table's schema is edited and committed once.
            var transaction = CreateTransaction( db );
            using ( db.BeginAccessLock() ) {
               var schema = db.FindTable( group.Key ).Schema.Edit();
               foreach ( var deferred in group ) schema.GetField( deferred.FieldId ).CalculationFormula = deferred.Formula;
               // The calculation properties are reset once, after every formula of the group has
               // been assigned, before the schema update is queued.
               schema.ClearCalculationProperty();
               schema.SetCalculationProperty( null );
               transaction.UpdatingSchema( schema );
            }
            db.Commit( transaction );
         }
      }

      /// <summary>
      /// トランザクション開始
      /// </summary>
      /// <param name="db">DB</param>
      /// <returns>トランザクション</returns>
      public static ITransaction CreateTransaction( IDatabase db )
      {
         // Waits synchronously for the asynchronous edit lock through Result. The lock number ties
         // the transaction to that lock, and CreateTables releases it with EditUnlockAsync when a
         // table is abandoned.
         var lockResult = db.EditLockAsync().Result;
         return db.CreateTransaction( lockResult.LockNo );
      }

      /// <summary>
      /// Because of Conditional("DEBUG"), calls to this method, including evaluation of their
      /// arguments, are removed from builds without the DEBUG symbol.
      /// </summary>
      [Conditional( "DEBUG" )]
      public static void VerifyTransaction( ITransaction transaction )
      {
         EditingResult.CheckTransaction( transaction );
      }

      private static ValueListData CreateGenderValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { "男性", "女性", }
         };
      }

      private static ValueListData CreateBloodTypeValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { "A", "B", "O", "AB", }
         };
      }

      private static ValueListData CreateCustomerClassValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { "特別会員", "会員", "未会員", "その他" }
         };
      }

      /// <summary>
      /// Uses ProjectStatusValues, so the value list order matches the indexes GetFormatContent
      /// uses for colouring.
      /// </summary>
      private static ValueListData CreateProjectStatusValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = ProjectStatusValues
         };
      }

      /// <summary>
      /// Uses the same constants the complaint formatting rule compares against.
      /// </summary>
      private static ValueListData CreateInquiryTypeValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { Inquiry質問, Inquiry要望, Inquiryクレーム }
         };
      }

      private static ValueListData CreateStaffKindValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { "社員", "アルバイト", }
         };
      }

      /// <summary>
      /// Numeric list from 1 to 20: values[0] is 1 and values[19] is 20.
      /// </summary>
      private static ValueListData CreateOrderCountValueList()
      {
         var values = new double[20];
         for ( int i = 0; i < 20; i++ ) {
            values[i] = i + 1;
         }

         return new ValueListData {
               DataType = DataType.Number,
               Values = values
         };
      }

      private static ValueListData CreateProjectAccuracyValueList()
      {
         return new ValueListData {
               DataType = DataType.ShortText,
               Values = new[] { "A", "B", "C" }
         };
      }

      /// <summary>
      /// The "Yes" text must match the literal that the 売上対象 checks in the staff and customer sales
      /// formulas compare against.
      /// </summary>
      private static ValueListData CreateYesNoValueList()
      {
         return new ValueListData {
            DataType = DataType.ShortText,
            Values = new[] { "Yes", "No" }
         };
      }

      #endregion
   }
}
