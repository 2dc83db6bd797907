namespace Main.Output.Mapping
{
    /// <summary>
    /// 参照テーブルの情報
    /// </summary>
    public class RefTableInfoContent
    {
        /// <summary>参照テーブルのID</summary>
        public int RefTable { get; set; }

        /// <summary>参照フィールドのID</summary>
        public int RefField { get; set; }
    }
}
