namespace DataStructure.Impl.Dummy
{
   using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using CommonData;
    using DataStructure.Config;
    using DataStructure.EditLock;
    using DataStructure.Net;
    using DataStructure.Storing;
    using DataStructure.UserControl;
    using UtilitiesLib;
    using WebApiCommon.Db;

   /// <summary>
   /// データベース
   /// </summary>
   internal class DummyDatabase : IDatabase
   {
      #region 1 セッション 中は不変なフィールド
      #endregion

      #region 1 セッション 中は不変なプロパティ

      /// <summary>
      /// セッション通し番号 を取得する。
      /// </summary>
      public long SessionId => ThrowException<long>($"{nameof(DummyDatabase)}.{nameof(this.SessionId)}");

      /// <summary>
      /// 物理的な制限 を取得する。
      /// </summary>
      public Restriction Restriction => ThrowException<Restriction>($"{nameof(DummyDatabase)}.{nameof(this.Restriction)}");

      /// <summary>
      /// アクセスロック を取得する。
      /// </summary>
      public AccessLock AccessLock => ThrowException<AccessLock>($"{nameof(DummyDatabase)}.{nameof(this.AccessLock)}");

      /// <summary>
      /// クローズ済みか否か を取得する。
      /// </summary>
      public bool IsClosed => ThrowException<bool>($"{nameof(DummyDatabase)}.{nameof(this.IsClosed)}");

      /// <summary>
      /// アプリケーション の バージョン情報 を取得・設定する。
      /// </summary>
      public VersionInfo AppVersion { get; set; }

      /// <summary>
      /// 共有ID を取得する。
      /// </summary>
      public DbId ShareDbId => ThrowException<DbId>($"{nameof(DummyDatabase)}.{nameof(this.ShareDbId)}");

      /// <summary>
      /// 共有設定情報通し番号 を取得する。
      /// </summary>
      public long ShareSettingAge => ThrowException<long>($"{nameof(DummyDatabase)}.{nameof(this.ShareSettingAge)}");

      /// <summary>
      /// 所有者ID を取得する。
      /// </summary>
      public string OwnerId => ThrowException<string>($"{nameof(DummyDatabase)}.{nameof(this.OwnerId)}");

      /// <summary>
      /// 所有者氏名 を取得する。
      /// </summary>
      public string OwnerName
      {
         // OwnerName and AppVersion are plain stored properties and never throw, unlike the owner
         // ID and the other session values here.
         get;
         set;
      }

      #endregion

      #region プロパティ

      /// <summary>
      /// スキーマ変更通し番号 を取得する。
      /// </summary>
      public long Age => ThrowException<long>($"{nameof(DummyDatabase)}.{nameof(this.Age)}");

      /// <summary>
      /// テーブルID群 を取得する。
      /// </summary>
      public TableId[] TableIds => ThrowException<TableId[]>($"{nameof(DummyDatabase)}.{nameof(this.TableIds)}");

      /// <summary>
      /// 値リストID群 を取得する。
      /// </summary>
      public ValueListId[] ValueListIds => ThrowException<ValueListId[]>($"{nameof(DummyDatabase)}.{nameof(this.ValueListIds)}");

      /// <summary>
      /// 短文テキスト書式指定子を処理するフォーマッタ を取得・設定する。
      /// </summary>
      public IShortTextFormatter ShortTextFormatter
      {
         // The formatter is stored and returned with no check, and it stays null until set.
         get;
         set;
      }

      #endregion

      #region 2 セッション を跨いで不変・しかしセッション は跨がなければ可変なフィールド
      #endregion

      #region 2 セッション を跨いで不変・しかしセッション は跨がなければ可変なプロパティ
      #endregion

      #region 3 必要不可欠なフィールド

      /// <summary>
      /// テーブルのマップ
      /// </summary>
      private readonly Dictionary<TableId, DummyTable> _tableDic = new Dictionary<TableId, DummyTable>();

      #endregion

      #region 3 必要不可欠なプロパティ
      #endregion

      #region 4 プロジェクト で使用するフィールド
      #endregion

      #region 4 プロジェクト で使用するプロパティ
      #endregion

      #region 4 プロジェクト で使用するイベント

      /// <summary>
      /// データが変更されたら発生する。
      /// </summary>
      public event EventHandler<DataChangedEventArg> DataChanged;

      /// <summary>
      /// 共有設定情報通し番号が変更されたら発生する。
      /// </summary>
      public event EventHandler ShareSettingAgeChanged;

      /// <summary>
      /// 共有設定情報が変更されたら発生する。
      /// </summary>
      public event EventHandler<SettingsChangedEventArgs> ShareSettingsChanged;

      /// <summary>
      /// 共有セッションが変更されたら発生する。
      /// </summary>
      public event EventHandler SessionChanged;

      /// <summary>
      /// カスタムデータを受信したら発生する。
      /// </summary>
      public event EventHandler<CustomDataEventArgs> CustomDataReceived;

      /// <summary>
      /// 編集ロックを喪失したら発生する。
      /// </summary>
      public event EventHandler<EventArgs> EditLockLost;

      /// <summary>
      /// エラーが発生したら発生する。
      /// </summary>
      public event EventHandler<DbErrorEventArg> ErrorOccurred;

      /// <summary>
      /// 付随情報を受信したら発生する。
      /// </summary>
      public event EventHandler<DbInfoEventArg> InfoNotified;

      /// <summary>
      /// ユーザ情報を受け取ったら発生する。
      /// </summary>
      public event EventHandler<UserInfoEventArgs> UserInfoUpdated;

      /// <summary>
      /// 権限を受け取ったら発生する。
      /// </summary>
      public event EventHandler PermissionsUpdated;

      #endregion

      #region 4 プロジェクト で使用するメソッド

      /// <summary>
      /// The return type lets this be used as an expression-bodied getter. It never returns.
      /// </summary>
      private static T ThrowException<T>(string msg)
      {
         throw new NotImplementedException(msg);
      }

      #endregion

      /// <summary>
      /// 共有確認
      /// </summary>
      public bool HasShareSession() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.HasShareSession)}");

      /// <summary>
      /// 接続
      /// </summary>
      public void Connect(DbConnectionParam param) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Connect)}");

      /// <summary>
      /// カスタムデータの送信
      /// </summary>
      /// <typeparam name="T">送信する情報のデータ型</typeparam>
      /// <param name="customEventName">event の Event 名</param>
      /// <param name="data">送信する情報</param>
      public void SendCustomData<T>(string customEventName, T data) where T : class => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.SendCustomData)}");

      /// <summary>
      /// This is an explicit interface implementation, reachable only through an IDatabase
      /// reference, and it always throws.
      /// </summary>
      Task<RetryableResult> IDatabase.SendShareSettingAsync(DbSettingContent setting, long shareSettingAge, long dbAge) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(IDatabase.SendShareSettingAsync)}");

      /// <summary>
      /// 共有解除
      /// </summary>
      public void ChangeToStandalone() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.ChangeToStandalone)}");

      /// <summary>
      /// 共有中 で あれば History記録 を開始する。
      /// 既に開始されていればそのまま完了する。
      /// </summary>
      /// <returns>処理が完了したら未完の Task に移行する。</returns>
      public Task<bool> SetHistoryEnableAsync() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.SetHistoryEnableAsync)}");

      /// <summary>
      /// 永続化保持オブジェクトを取得
      /// </summary>
      public DataStore GetDataStore() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetDataStore)}");

      /// <summary>
      /// 全スキーマ 変更通し番号を取得する。
      /// </summary>
      public long GetAllSchemaAge() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetAllSchemaAge)}");

      /// <summary>
      /// テーブルを取得する。
      /// </summary>
      /// <param name="tableId">テーブルの番号。</param>
      /// <returns>テーブル。</returns>
      public ITable GetTable(TableId tableId)
      {
         // The lock makes the lookup and insert one step, so concurrent callers with the same ID
         // get the same DummyTable instance.
         lock (this._tableDic)
         {
            if (!this._tableDic.TryGetValue(tableId, out var table))
            {
               // Any ID is accepted, and each unknown ID adds an entry that stays for the life of
               // this object.
               this._tableDic[tableId] = table = new DummyTable(this, tableId);
            }
            return table;
         }
      }

      /// <summary>
      /// テーブルを作成する。作成したテーブルには、他からも利用できるように Id が割り当てられる。
      /// </summary>
      /// <returns>作成されたテーブル。</returns>
      public ITable CreateTable() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.CreateTable)}");

      /// <summary>
      /// テーブルを作成する。作成したテーブルには、他からも利用できるように Id が割り当てられる。<br />
      /// このメソッドを呼び出すと、本変更番号と全スキーマ変更番号が変化する。
      /// ただし、Bandが渡された場合の動作は、本変更番号と全スキーマ変更番号は変化しない。
      /// </summary>
      /// <param name="table">複製するソースとなるスキーマ情報を内包したテーブル。</param>
      /// <returns>生成されたテーブル。</returns>
      public ITable CreateTable(ITable table) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.CreateTable)}");

      /// <summary>
      /// 全値リスト変更通し番号を取得する。
      /// </summary>
      public long GetAllValueListAge() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetAllValueListAge)}");

      /// <summary>
      /// 値リストを取得します。
      /// </summary>
      /// <param name="valueListId">値リストの番号</param>
      /// <returns>値リスト</returns>
      public IValueList GetValueList(ValueListId valueListId) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetValueList)}");

      /// <summary>
      /// 履歴管理の開始用メソッド
      /// </summary>
      /// <returns>トランザクション</returns>
      public ITransaction CreateTransaction() => new DummyTransaction(this);

      public Task<long> CommitAsync(ITransaction transaction) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.CommitAsync)}");

      /// <summary>
      /// アクセスロックを取得する。
      /// </summary>
      /// <returns>using で囲む専用のオブジェクト</returns>
      public IDisposable BeginAccessLock() => new Disposer(()=> { });

      /// <summary>
      /// 編集ロックを試行する。
      /// null に等しい任意のテーブル ID が含まれている場合、データベースレベルでの編集ロックを試行する。
      /// </summary>
      /// <param name="lockInfo">Bitmask で表現された編集対象を格納する配列。長さは編集対象のバージョンによる。</param>
      /// <returns>ロック試行結果。</returns>
      public Task<LockResult> EditLockAsync(LockInfo lockInfo) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.EditLockAsync)}");

      /// <summary>
      /// 編集ロックを解除する。
      /// 編集ロックしていない状態で呼び出してもエラーにはなりません。
      /// </summary>
      /// <param name="lockNo">解除する編集ロックの番号</param>
      /// <returns>待機可能な処理を表す値を返します。</returns>
      public Task EditUnlockAsync(EditLockNo lockNo) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.EditUnlockAsync)}");

      /// <summary>
      /// 指定した編集ロック番号に対する編集ロックが有効か確認する
      /// </summary>
      /// <param name="editLockNo">確認する編集ロック番号</param>
      /// <returns>編集ロック番号が有効だったら true</returns>
      public bool EditLockExists(EditLockNo editLockNo) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.EditLockExists)}");

      /// <summary>
      /// Contentsとして必要な画像ファイル・動画ファイルなどを追加する。
      /// </summary>
      /// <param name="categoryName">TableDesignerで参照するカテゴリ名</param>
      /// <param name="bytes">追加する画像ファイル・動画ファイルなどのバイト配列</param>
      /// <returns>追加データに対して付けられたID</returns>
      public Task<long> AddBinaryDataAsync(string categoryName, byte[] bytes) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.AddBinaryDataAsync)}");

      /// <summary>
      /// Contentsのバイナリデータを取得する。
      /// </summary>
      /// <param name="categoryName">TableDesignerで参照するカテゴリ名</param>
      /// <param name="id">対象のバイナリがもつID</param>
      public Task<byte[]> GetBinaryDataAsync(string categoryName, long id) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetBinaryDataAsync)}");

      /// <summary>
      /// データベースを（デバイスの）ファイルに保存する。
      /// </summary>
      /// <param name="forced">設定による保存抑制を行わずに、確実に保存する場合は true。</param>
      public void Save(bool forced) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Save)}");

      /// <summary>
      /// データベースを（デバイスの）ファイルから読み込む。
      /// </summary>
      /// <param name="checkVersionFunc">受け渡し可能なデータベースのバージョンのみの入力に対しては、受け渡しを中止したい場合は null を、容認するバージョンのみの入力に対しては、実際に容認するバージョンを返す関数。</param>
      /// <returns>読み込みを完了した場合は true。</returns>
      public bool Load(Func<VersionInfo, VersionInfo> checkVersionFunc = null) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Load)}");

      /// <summary>
      /// DBファイルを入れ子のZipファイルに格納して返す
      /// </summary>
      /// <param name="args">パックの引数</param>
      public Task Pack(PackArgs args) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Pack)}");

      /// <summary>
      /// パック用に保存する
      /// </summary>
      /// <param name="removeOwnerInfo">オーナー情報を削除する</param>
      public void SaveForPack(bool removeOwnerInfo) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.SaveForPack)}");

      /// <summary>
      /// データベースを（デバイスの）メモリから消去し Offline 化する。
      /// </summary>
      /// <param name="cleanup">除去する。キャッシュとして使用する場合は false。</param>
      public void Close(bool cleanup = true) => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Close)}");

      /// <summary>
      /// offline化して使用前の状態へ戻す
      /// </summary>
      public void Abort() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.Abort)}");

      /// <summary>
      /// Like the members above, this throws NotImplementedException naming the member, so misuse
      /// shows which call was hit.
      /// </summary>
      public ILockManager GetLockManager() => throw new NotImplementedException($"{nameof(DummyDatabase)}.{nameof(this.GetLockManager)}");
   }
}
