using WebApiCommon.Db;

namespace DataStructure
{
    /// <summary>
    /// 値リストのインターフェイス
    /// </summary>
    public interface IValueList
    {
        /// <summary>
        /// データベースの世代
        /// </summary>
        long Age { get; }

        /// <summary>
        /// ID
        /// </summary>
        ValueListId Id { get; }

        /// <summary>
        /// 削除状態かどうか
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// 親DB
        /// </summary>
        IDatabase Db { get; }

        /// <summary>
        /// リストのデータ
        /// </summary>
        ValueListData Data { get; }
    }
}
