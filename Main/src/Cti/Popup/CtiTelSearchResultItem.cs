namespace Main.Cti.Popup
{
    using DataStructure;

    /// <summary>
    /// 検索結果項目。
    /// </summary>
    public class CtiTelSearchResultItem
    {
        /// <summary>
        /// 検索設定。
        /// </summary>
        public SearchSetting SearchSetting { get; }

        /// <summary>
        /// 結果が見つかったテーブルのレコードIds。
        /// </summary>
        public RecordId[] RecordIds { get; }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="setting">検索設定。</param>
        /// <param name="recordIds">結果が見つかったテーブルのレコードIds。</param>
        public CtiTelSearchResultItem(SearchSetting setting, RecordId[] recordIds)
        {
            // Both values are stored as given; a null setting or array is not rejected here.
            this.SearchSetting = setting;
            this.RecordIds = recordIds;
        }
    }
}
