namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算で使用する値
    /// </summary>
    public interface ICalculationValue
    {
        /// <summary>
        /// 空かどうか
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// 数値表現
        /// </summary>
        double Number { get; }

        /// <summary>
        /// 文字列表現
        /// </summary>
        string Text { get; }

        /// <summary>
        /// 論理(BOOL)表現
        /// </summary>
        bool Bool { get; }

        /// <summary>
        /// レコードID表現
        /// </summary>
        RecordId RecordId { get; }

        /// <summary>
        /// 値
        /// </summary>
        object Value { get; }

        /// <summary>
        /// リスト中の値の個数
        /// </summary>
        int Count { get; }

        /// <summary>
        /// リストのインデックスで値を取得
        /// </summary>
        /// <param name="index">インデックス</param>
        ICalculationValue GetValue(int index);
    }
}
