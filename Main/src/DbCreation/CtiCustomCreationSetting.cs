using System.Linq;
using DataStructure;

namespace Main.DbCreation
{
    /// <summary>
    /// システムDBに、CTI検索テーブルとして登録するテーブルの情報です
    /// </summary>
    public class CtiCustomCreationSetting
    {
        /// <summary>
        /// 表示するテーブル
        /// </summary>
        public ITable SearchTable { get; set; }

        /// <summary>
        /// 電話番号検索を行うフィールド
        /// </summary>
        public FieldId SearchFieldId { get; set; }

        /// <summary>
        /// 検索した結果、クリップボードに張り付けるフィールド（複数可）
        /// </summary>
        public FieldId[] DisplayFieldIds { get; set; }

        /// <summary>
        /// 設定として有効かどうか
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // A table and a search field are required; display fields may be null, but any listed
            // one must not be empty.
            return SearchTable != null && !SearchFieldId.IsEmpty && (DisplayFieldIds?.All(f => !f.IsEmpty) ?? true);
        }
    }
}
