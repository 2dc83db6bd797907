using System;
using System.Threading.Tasks;
using CommonData;
using DataStructure.Config;
using DataStructure.EditLock;
using DataStructure.Net;
using DataStructure.Storing;
using DataStructure.UserControl;
using WebApiCommon.Db;

namespace DataStructure
{
    /// <summary>
    /// データベースのインターフェース
    /// </summary>
    public interface IDatabase
    {
        /// <summary>
        /// セッションID
        /// </summary>
        long SessionId { get; }

        /// <summary>
        /// 制限情報を取得する
        /// </summary>
        Restriction Restriction { get; }

        /// <summary>
        /// アクセスロック取得
        /// </summary>
        AccessLock AccessLock { get; }

        /// <summary>
        /// DB閉じているかどうか
        /// </summary>
        bool IsClosed { get; }

        /// <summary>
        /// 作成したアプリのバージョン情報
        /// </summary>
        VersionInfo AppVersion { get; set; }

        /// <summary>
        /// 共有データベースのID
        /// </summary>
        DbId ShareDbId { get; }

        /// <summary>
        /// 共有設定のバージョン情報
        /// </summary>
        long ShareSettingAge { get; }

        /// <summary>
        /// データベースの所有者ID
        /// </summary>
        string OwnerId { get; }

        /// <summary>
        /// データベースの所有者名
        /// </summary>
        string OwnerName { get; set; }

        /// <summary>
        /// DBのバージョン情報
        /// </summary>
        long Age { get; }

        /// <summary>
        /// テーブルのIDリストの取得
        /// </summary>
        TableId[] TableIds { get; }

        /// <summary>
        /// 値リストIDリストの取得
        /// </summary>
        ValueListId[] ValueListIds { get; }

        /// <summary>
        /// 汎用テキスト変換クラス取得設定
        /// </summary>
        IShortTextFormatter ShortTextFormatter { get; set; }

        /// <summary>
        /// DB内容が変わったとき
        /// </summary>
        event EventHandler<DataChangedEventArg> DataChanged;

        /// <summary>
        /// 共有設定のバージョンが変わったとき(共有側のみ)
        /// </summary>
        event EventHandler ShareSettingAgeChanged;

        /// <summary>
        /// セッションが変わったとき(共有データベースのみ)
        /// </summary>
        event EventHandler SessionChanged;

        /// <summary>
        /// カスタムデータを受信時
        /// </summary>
        event EventHandler<CustomDataEventArgs> CustomDataReceived;

        /// <summary>
        /// 編集ロック取得が失われたとき
        /// </summary>
        event EventHandler<EventArgs> EditLockLost;

        /// <summary>
        /// エラー情報発生時
        /// </summary>
        event EventHandler<DbErrorEventArg> ErrorOccurred;

        /// <summary>
        /// 情報発生時(別セッションが追加されたなど)
        /// </summary>
        event EventHandler<DbInfoEventArg> InfoNotified;

        /// <summary>
        /// ユーザー情報更新時(共有側のみ)
        /// </summary>
        event EventHandler<UserInfoEventArgs> UserInfoUpdated;

        /// <summary>
        /// パーミッション情報更新時(共有側のみ)
        /// </summary>
        event EventHandler PermissionsUpdated;

        /// <summary>
        /// 共有設定が変更された(共有側のみ)
        /// </summary>
        event EventHandler<SettingsChangedEventArgs> ShareSettingsChanged;

        /// <summary>
        /// 共有セッションに接続しているかどうか
        /// </summary>
        bool HasShareSession();

        /// <summary>
        /// サーバー側DBと接続を開始する
        /// </summary>
        /// <param name="param">サーバーの情報など</param>
        void Connect(DbConnectionParam param);

        /// <summary>
        /// カスタムデータの送信
        /// </summary>
        /// <param name="customEventName">カスタムイベント名</param>
        /// <param name="data">データ</param>
        void SendCustomData<T>(string customEventName, T data) where T : class;

        /// <summary>
        /// 共有設定の送信
        /// </summary>
        Task<RetryableResult> SendShareSettingAsync(DbSettingContent setting, long shareSettingAge, long dbAge);

        /// <summary>
        /// データを切り離して単独で使用できるようにする(所有者のみ)
        /// </summary>
        void ChangeToStandalone();

        /// <summary>
        /// データベースの変更履歴を有効化する。
        /// 無効にできるかどうかはRestrictionで判定可能。
        /// </summary>
        /// <returns>true:変更履歴を記録する状態になった</returns>
        Task<bool> SetHistoryEnableAsync();

        /// <summary>
        /// DB→DataStoreの取得
        /// </summary>
        /// <returns>データストア</returns>
        DataStore GetDataStore();

        /// <summary>
        /// テーブルの情報バージョンの取得
        /// </summary>
        long GetAllSchemaAge();

        /// <summary>
        /// テーブルの取得
        /// </summary>
        /// <param name="tableId">テーブルID</param>
        ITable GetTable(TableId tableId);

        /// <summary>
        /// 新規テーブルの作成
        /// </summary>
        ITable CreateTable();

        /// <summary>
        /// 既存テーブルからのテーブル作成
        /// </summary>
        /// <param name="table">テーブル</param>
        ITable CreateTable(ITable table);

        /// <summary>
        /// 値リストの情報バージョンの取得
        /// </summary>
        long GetAllValueListAge();

        /// <summary>
        /// 値リストの取得
        /// </summary>
        /// <param name="valueListId">値リストID</param>
        IValueList GetValueList(ValueListId valueListId);

        /// <summary>
        /// トランザクションの作成
        /// </summary>
        ITransaction CreateTransaction();

        /// <summary>
        /// トランザクションの確定
        /// </summary>
        /// <param name="transaction">トランザクション</param>
        Task<long> CommitAsync(ITransaction transaction);

        /// <summary>
        /// 編集アクセスロックを取得する
        /// </summary>
        IDisposable BeginAccessLock();

        /// <summary>
        /// 編集ロックをかける
        /// </summary>
        /// <param name="lockInfo">ロック情報</param>
        /// <returns>ロック結果</returns>
        Task<LockResult> EditLockAsync(LockInfo lockInfo);

        /// <summary>
        /// 編集ロックを解除する
        /// </summary>
        /// <param name="lockNo">ロック番号</param>
        Task EditUnlockAsync(EditLockNo lockNo);

        /// <summary>
        /// 指定の編集ロックが存在するかどうか
        /// </summary>
        /// <param name="editLockNo">編集ロック番号</param>
        bool EditLockExists(EditLockNo editLockNo);

        /// <summary>
        /// 添付データーの保存
        /// </summary>
        /// <param name="categoryName">カテゴリ名</param>
        /// <param name="bytes">データ</param>
        /// <returns>保存したデータのID</returns>
        Task<long> AddBinaryDataAsync(string categoryName, byte[] bytes);

        /// <summary>
        /// 添付データの読み込み
        /// </summary>
        /// <param name="categoryName">カテゴリ名</param>
        /// <param name="id">保存したデータのID</param>
        /// <returns>読み込んだデータ</returns>
        Task<byte[]> GetBinaryDataAsync(string categoryName, long id);

        /// <summary>
        /// ファイルに保存
        /// </summary>
        /// <param name="forced">trueになると変更なしでも保存を行う</param>
        void Save(bool forced = false);

        /// <summary>
        /// ファイルからデータを読み込む
        /// </summary>
        /// <param name="checkVersionFunc">
        /// バージョンチェック用関数。バージョン確認後にデシリアライズを始める前に呼ばれる
        /// </param>
        /// <returns>読込に成功した場合はtrue</returns>
        bool Load(Func<VersionInfo, VersionInfo> checkVersionFunc = null);
        
        /// <summary>
        /// 単体サーバー用のデータベース・レプリカのパッキング
        /// </summary>
        /// <param name="args">パッキングパラメータ</param>
        Task Pack(PackArgs args);

        /// <summary>
        /// レプリカ作成前にファイル保存を行う
        /// </summary>
        /// <param name="removeOwnerInfo">trueの場合所有者情報の消去を行う</param>
        void SaveForPack(bool removeOwnerInfo);

        /// <summary>
        /// DBを閉じる
        /// </summary>
        /// <param name="cleanup">共有設定ファイルなどの後始末を行う場合にはtrueを指定する。clone時はfalseを指定する。</param>
        void Close(bool cleanup = true);

        /// <summary>
        /// DBを閉じる(他で呼んではならない。編集途中キャンセル用)
        /// </summary>
        void Abort();
        
        /// <summary>
        /// ロック管理オブジェクトの取得
        /// </summary>
        ILockManager GetLockManager();
    }

    /// <summary>
    /// DB作成フェイズ状況
    /// </summary>
    public enum DbInfoStatusActionType
    {
        None,

        /// <summary>
        /// 共有管理情報を開く
        /// </summary>
        OpenShareManagement,
    }
}
