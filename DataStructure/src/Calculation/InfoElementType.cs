using CommonData;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 情報項目要素の種類
    /// </summary>
    public enum InfoElementType
    {
        /// <summary> テーブル名 </summary>
        [Name("テーブル名")] Table,
        /// <summary> レコード名 </summary>
        [Name("レコード名")] Record,
        /// <summary> 出力テンプレート名 </summary>
        [Name("出力テンプレート名")] Template,
        /// <summary> 出力レコード番号 </summary>
        [Name("出力レコード番号")] OutputRecordNo,
        /// <summary> 出力レコード数 </summary>
        [Name("出力レコード数")] OutputRecordCount,
    }
}
