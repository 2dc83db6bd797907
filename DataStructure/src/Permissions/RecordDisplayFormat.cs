namespace DataStructure.Permissions
{
    /// <summary>
    /// レコードの表示形式を表します。
    /// </summary>
    public enum RecordDisplayFormat
    {
        /// <summary>
        /// Table is 0, so it is the default display format.
        /// </summary>
        Table = 0,  // 表形式
        Card,       // カード形式
    }
}
