namespace Main.DbCreation
{
    /// <summary>
    /// 値リスト作成のアイテムとして
    /// </summary>
    public class ValueListItem
    {
        /// <summary>
        /// 値リストの種類
        /// </summary>
        public CreationValueList Creation
        {
            get; set;
        }

        /// <summary>
        /// 値リスト名
        /// </summary>
        public string ValueListName
        {
            get; set;
        }
    }
}
