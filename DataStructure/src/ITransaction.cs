using System.IO;
using CommonData;
using DataStructure.EditLock;
using DataStructure.Serialization;
using WebApiCommon.Db;

namespace DataStructure
{
    /// <summary>
    /// トランザクションのインターフェイス
    /// </summary>
    public interface ITransaction
    {
        /// <summary>
        /// DB
        /// </summary>
        IDatabase Db { get; }

        /// <summary>
        /// 空でないかどうか
        /// </summary>
        bool HasContents { get; }

        /// <summary>
        /// コミットエラー情報
        /// </summary>
        string CommitErrorMessage { get; set; }

        /// <summary>
        /// レスポンスオプション
        /// </summary>
        DbResponseOption ResponseOption { get; set; }

        /// <summary>
        /// ロック番号リストに番号を追加する
        /// </summary>
        void AddLockNo(EditLockNo editLockNo);

        /// <summary>
        /// ロック番号リストを取得する
        /// </summary>
        EditLockNo[] GetLockNos();

        /// <summary>
        /// ロック情報の取得
        /// </summary>
        LockInfo GetNecessaryLock();

        /// <summary>
        /// 変更内容のチェックを行う
        /// </summary>
        void Check(TransactionCheckType checkType = TransactionCheckType.TempRewriteAndCheck);

        /// <summary>
        /// チェック時に書き込んだ内容を元に戻す
        /// </summary>
        void RestoreRewrite();

        /// <summary>
        /// AutoNumberの次の値の設定
        /// </summary>
        void SetAutoNumberNextValue(ITable table, FieldId fieldId, double oldValue, double newValue);

        /// <summary>
        /// テーブルの追加実行前の割り当て
        /// </summary>
        /// <param name="addingTable">追加予定のテーブル</param>
        void AssignedAddingTable(ITable addingTable);

        /// <summary>
        /// テーブルの追加
        /// </summary>
        /// <param name="addingTable">追加予定のテーブル</param>
        void AddingTable(ITable addingTable);

        /// <summary>
        /// テーブルの削除
        /// </summary>
        /// <param name="tableId">テーブルID</param>
        void DeletingTable(TableId tableId);

        /// <summary>
        /// テーブル情報の変更
        /// </summary>
        /// <param name="info">情報</param>
        void ChangingTableInfo(TableInfo info);

        /// <summary>
        /// 値リストの書き込み前の割り与え
        /// </summary>
        /// <param name="valueListId">値リストID</param>
        /// <param name="addingData">追加対象のデータ</param>
        void AssignedAddingValueList(ValueListId valueListId, ValueListData addingData);

        /// <summary>
        /// 値リストの書き込み
        /// </summary>
        /// <param name="addingData">値リストデータ</param>
        void AddingValueList(ValueListData addingData);

        /// <summary>
        /// 値リストの削除
        /// </summary>
        /// <param name="valueListId">値リストID</param>
        void DeletingValueList(ValueListId valueListId);

        /// <summary>
        /// 値リストの変更
        /// </summary>
        /// <param name="valueListId">値リストID</param>
        /// <param name="data">値リストデータ</param>
        void ChangingValueList(ValueListId valueListId, ValueListData data);

        /// <summary>
        /// スキーマの更新
        /// </summary>
        /// <param name="updatingSchema">スキーマ</param>
        void UpdatingSchema(ISchema updatingSchema);

        /// <summary>
        /// レコードの追加前の割り当て
        /// </summary>
        /// <param name="tableId">テーブルのID</param>
        /// <param name="addingRecord">レコード</param>
        void AssignedAddingRecord(TableId tableId, IRootRecord addingRecord);

        /// <summary>
        /// レコードの追加
        /// </summary>
        /// <param name="tableId">テーブルのID</param>
        /// <param name="addingRecord">レコード</param>
        void AddingRecord(TableId tableId, IRootRecord addingRecord);

        /// <summary>
        /// レコードの更新
        /// </summary>
        /// <param name="tableId">テーブルのID</param>
        /// <param name="updatingRecord">レコード</param>
        void UpdatingRecord(TableId tableId, IRootRecord updatingRecord);

        /// <summary>
        /// レコードの削除
        /// </summary>
        /// <param name="tableId">テーブルのID</param>
        /// <param name="deletingRecordIds">削除対象レコードIDリスト</param>
        void DeletingRecords(TableId tableId, System.Collections.Generic.IList<RecordId> deletingRecordIds);
        
        /// <summary>
        /// レコードの並び順の更新
        /// </summary>
        /// <param name="tableId">テーブルのID</param>
        /// <param name="recordIds">更新対象レコードIDリスト</param>
        void UpdatingRecordOrder(TableId tableId, System.Collections.Generic.IList<RecordId> recordIds);

        /// <summary>
        /// 書き込みを行う。読み込みはReadContent
        /// </summary>
        /// <param name="writer">書き込みストリーム</param>
        void WriteContent(BinaryWriter writer);

        /// <summary>
        /// 読み込みを行う。書き込みはWriteContent
        /// </summary>
        /// <param name="reader">読み込みストリーム</param>
        /// <param name="context">シリアライザに渡すコンテキスト</param>
        void ReadContent(BinaryReader reader, SharedContext context);

    }

    /// <summary>
    /// トランザクションのチェック種類
    /// </summary>
    public enum TransactionCheckType
    {
        /// <summary>
        /// チェックのみ
        /// </summary>
        CheckOnly,

        /// <summary>
        /// テンポラリ書き込み・チェック
        /// </summary>
        TempRewriteAndCheck,

        /// <summary>
        /// 確定書き込み・チェック
        /// </summary>
        RealRewriteAndCheck,
    }
}
