namespace DataStructure.Net
{
    /// <summary>
    /// 接続状態を表します。
    /// </summary>
    public enum DbConnectionStatus
    {
        /// <summary>
        /// Status moves from Initialized to Progress to Finalized.
        /// </summary>
        Initialized = 0, // 初期化済
        Progress = 1, // 処理中
        Finalized = 2, // 終了済
    }

}
