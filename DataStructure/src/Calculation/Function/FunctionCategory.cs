using CommonData;

namespace DataStructure.Calculation.Function
{
    /// <summary>
    /// 関数の種類
    /// </summary>
    public enum FunctionCategory
    {
        /// <summary> 日付/時刻 </summary>
        [Name("日付/時刻")] DateTime = 1,
        /// <summary> エンジニアリング </summary>
        [Name("エンジニアリング")] Engineering,
        /// <summary> 情報 </summary>
        [Name("情報")] Info,
        /// <summary> 論理 </summary>
        [Name("論理")] Logical,
        /// <summary> 検索 </summary>
        [Name("検索")] Search,
        /// <summary> 数学/三角 </summary>
        [Name("数学/三角")] Math,
        /// <summary> 統計 </summary>
        [Name("統計")] Statistics,
        /// <summary> 文字列 </summary>
        [Name("文字列")] String,
    }
}
