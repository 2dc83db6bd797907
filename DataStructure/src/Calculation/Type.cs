using CommonData;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算値の種類
    /// </summary>
    public enum CalcValueType
    {
        /// <summary> 数値 </summary>
        Number,
        /// <summary> 文字列 </summary>
        Text,
        /// <summary> 論理(BOOL) </summary>
        Bool,
        /// <summary> レコード </summary>
        Record,
    }

    /// <summary>
    /// 計算値の表示形式
    /// </summary>
    public enum CalcValueDisplayType
    {
        /// <summary> 数値 </summary>
        [Name("数値")] Number,
        /// <summary> 日時 </summary>
        [Name("日時")] DateTime,
        /// <summary> 文字列 </summary>
        [Name("文字列")] Text,
        /// <summary> 論理(BOOL) </summary>
        [Name("論理(BOOL)")] Bool,
        /// <summary> レコード </summary>
        [Name("レコード")] Record,
    }
}
