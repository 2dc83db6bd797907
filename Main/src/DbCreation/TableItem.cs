namespace Main.DbCreation
{
    /// <summary>
    /// テーブル作成のアイテムとして
    /// </summary>
    public class TableItem
    {
        /// <summary>
        /// テーブルの種類
        /// </summary>
        public CreationTable Creation
        {
            get; set;
        }

        /// <summary>
        /// テーブル名
        /// </summary>
        public string TableName
        {
            get; set;
        }
    }
}
