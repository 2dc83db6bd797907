using CommonData;

namespace DataStructure
{
    /// <summary>
    /// データ型
    /// </summary>
    public enum DataType
    {
        /// <summary> 短いテキスト </summary>
        [Name("短いテキスト")] ShortText = 0,
        /// <summary> 長いテキスト </summary>
        [Name("長いテキスト")] LongText = 1,
        /// <summary> 数値 </summary>
        [Name("数値")] Number = 2,
        /// <summary> 日付/時刻 </summary>
        [Name("日付/時刻")] DateTime = 3,
        /// <summary> ダイレクト リンク </summary>
        [Name("ダイレクト リンク")] TableLink = 4,
        /// <summary> キー リンク </summary>
        [Name("キー リンク")] AutoLink = 5,
        /// <summary> 論理(BOOL) </summary>
        [Name("論理(BOOL)")] Bool = 6,
        /// <summary> 計算/参照 </summary>
        [Name("計算/参照")] Calculation = 7,
    }
}
