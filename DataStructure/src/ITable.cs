using System.Collections.Generic;
using DataStructure.Filter;

namespace DataStructure
{
    /// <summary>
    /// テーブルのインターフェイス
    /// </summary>
    public interface ITable : IEnumerable<IRootRecord>
    {
        /// <summary>
        /// テーブル内容の世代
        /// </summary>
        long Age { get; }

        /// <summary>
        /// テーブル情報の世代
        /// </summary>
        long InfoAge { get; }

        /// <summary>
        /// テーブルID
        /// </summary>
        TableId Id { get; }

        /// <summary>
        /// 削除状態かどうか
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// スキーマ
        /// </summary>
        ISchema Schema { get; }

        /// <summary>
        /// 親DB
        /// </summary>
        IDatabase Db { get; }

        /// <summary>
        /// テーブル名
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// バンドの作成
        /// </summary>
        IBand CreateBand();

        /// <summary>
        /// フィールドの作成
        /// </summary>
        IField CreateField();

        /// <summary>
        /// レコードの数を取得
        /// </summary>
        /// <returns>レコードの数</returns>
        int GetRecordCount();

        /// <summary>
        /// 全てのレコードIDのリストを取得
        /// </summary>
        IList<RecordId> GetAllRecordIdList();

        /// <summary>
        /// 次に払い出すレコードIDを返す(まだ発行はしない)
        /// </summary>
        RecordId GetNextRecordId();

        /// <summary>
        /// レコードの取得
        /// </summary>
        /// <param name="recordId">レコードID</param>
        /// <returns>取得したレコード</returns>
        IRootRecord GetRecord(RecordId recordId);

        /// <summary>
        /// 新レコードの作成
        /// </summary>
        /// <returns>作成したレコード</returns>
        IRootRecord CreateRecord();

        /// <summary>
        /// 新レコードの追加
        /// </summary>
        /// <param name="record">レコード</param>
        void AddRecord(IRootRecord record);

        /// <summary>
        /// 絞込み条件に一致するレコードだけ返す
        /// レコードの順序はテーブルに格納されている順に返す
        /// </summary>
        /// <param name="conditionGroup">絞込み条件</param>
        /// <param name="noFilterIsAll">絞込み条件が未設定の場合に全件返す場合はtrue。空のリストを返す場合はfalse。</param>
        IList<RecordId> FilterRecords(FilterConditionGroup conditionGroup, bool noFilterIsAll = true);

        /// <summary>
        /// 作成済み情報のレコードから、指定テーブルで一致するレコードを返す。一致しないレコードの場合は新規レコードを作成し、コピーして返す。
        /// </summary>
        /// <param name="otherRootRecord">変換元情報のレコード</param>
        /// <returns>変換後のレコード</returns>
        IRootRecord ConvertRecord(IRootRecord otherRootRecord);
    }
}
