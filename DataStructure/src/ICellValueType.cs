namespace DataStructure
{
    /// <summary>
    /// 値の型
    /// </summary>
    public interface ICellValueType
    {
        /// <summary>
        /// データ型
        /// </summary>
        DataType DataType { get; set; }

        /// <summary>
        /// 複数値が入りうるかどうか
        /// </summary>
        bool IsMultiValue { get; set; }
    }
}
