using CommonData;

namespace DataStructure
{
    /// <summary>
    /// 値表示の書式
    /// </summary>
    public interface ICellValueFormat
    {
        /// <summary>
        /// 書式記憶用の情報
        /// </summary>
        DataFormat DataFormat { get; set; }

        /// <summary>
        /// カスタム書式用テキスト
        /// </summary>
        CustomNumberFormat CustomNumberFormat { get; set; }

        /// <summary>
        /// 自動付番かどうか
        /// </summary>
        bool IsAutoNumber { get; }
    }
}
