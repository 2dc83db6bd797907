using System.Collections.Generic;

namespace DataStructure
{
    /// <summary>
    /// ルートレコードのインターフェイス
    /// </summary>
    public interface IRootRecord : IRecord
    {
        /// <summary>
        /// テーブルの世代
        /// </summary>
        long Age { get; }

        /// <summary>
        /// ID
        /// </summary>
        RecordId Id { get; }

        /// <summary>
        /// 削除されているかどうか
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// 編集者。下位から情報を返す。編集かどうかの判定用。
        /// </summary>
        EditUser Editor { get; }

        /// <summary>
        /// 編集を開始する。開始済みの場合は何もしない。
        /// </summary>
        /// <returns>編集パートを返す</returns>
        IRootRecord Edit();

        /// <summary>
        /// 参照しているリンク項目のレコードIDを渡したフィールドから取得する
        /// </summary>
        /// <returns>参照しているレコードのレコードIDからビルドされたリスト</returns>
        IList<RecordId> GetLinkRefRecordIds(TableId tableId, FieldId fieldId, bool sort = false);

        /// <summary>
        /// レコード内容を現在のレコードにコピーする
        /// TableId, RecordIdは変えない
        /// 他テーブルは呼ばないので、rootRecordを指定したテーブルのレコードにする場合は、ConvertRecordを使用して他テーブルのレコードは既存の同一レコードに変換しておくこと
        /// </summary>
        /// <param name="contentRecord">内容記録しているレコード</param>
        void UpdateContents(IRootRecord contentRecord);
    }
}
