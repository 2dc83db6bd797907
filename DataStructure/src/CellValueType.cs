namespace DataStructure
{
    /// <summary>
    /// ICellValueType の実装クラスです。
    /// </summary>
    public class CellValueType : ICellValueType
    {
        /// <summary>
        /// 値のデータ型を取得もしくは設定します。
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// セルが複数の値を持つか否かを取得もしくは設定します。
        /// </summary>
        public bool IsMultiValue { get; set; }

    }
}
