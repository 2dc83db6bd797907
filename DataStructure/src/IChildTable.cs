using System.Collections.Generic;

namespace DataStructure
{
    /// <summary>
    /// 子テーブルのインターフェイス
    /// </summary>
    public interface IChildTable : IEnumerable<IRecord>
    {
        /// <summary>
        /// バンド
        /// </summary>
        IBand Band { get; }

        /// <summary>
        /// 親
        /// </summary>
        IRecord Parent { get; }

        /// <summary>
        /// レコード数
        /// </summary>
        /// <returns>レコード数</returns>
        int GetRecordCount();

        /// <summary>
        /// レコードの取得
        /// </summary>
        /// <param name="index">インデック</param>
        /// <returns>レコード</returns>
        IRecord GetRecord(int index);

        /// <summary>
        /// レコードの追加
        /// </summary>
        /// <param name="record">レコード</param>
        void AddRecord(IRecord record, bool setInitialValues = true);

        /// <summary>
        /// レコードの挿入
        /// </summary>
        /// <param name="index">インデック</param>
        /// <param name="record">レコード</param>
        void InsertRecord(int index, IRecord record);

        /// <summary>
        /// レコードの削除
        /// </summary>
        /// <param name="index">インデック</param>
        void RemoveRecord(int index);

        /// <summary>
        /// 全レコード削除
        /// </summary>
        void Clear();
    }
}
