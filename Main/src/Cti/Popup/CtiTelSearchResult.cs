namespace Main.Cti.Popup
{
    using System.Collections;
    using System.Collections.Generic;

    using global::Cti;

    using DataStructure;

    /// <summary>
    /// CTI全体結果。
    /// </summary>
    public class CtiTelSearchResult
    {
        /// <summary>
        /// 結果があるときtrue。
        /// </summary>
        public bool HasItem
        {
            get { return Items.Count > 0; }
        }

        /// <summary>
        /// 検索結果を取得。
        /// </summary>
        /// <param name="validSearchSettings">有効な検索設定のリスト。</param>
        /// <param name="telInfo">着信情報。</param>
        /// <param name="db">データベース。</param>
        /// <returns>検索結果。</returns>
        public static CtiTelSearchResult Get(
            SearchSetting[] validSearchSettings,
            TelInfo telInfo,
            IDatabase db)
        {
            // Never null; when the call is not a normal call or nothing matches, the result is
            // empty and HasItem is false.
            CtiTelSearchResult result = new CtiTelSearchResult();

            if (telInfo.IsNormalCall)
            {
                foreach (SearchSetting setting in validSearchSettings)
                {
                    // Xmlパーズ時に設定されてるはずなので条件に使える。
                    if (setting.IsUsed == false)
                    {
                        continue;
                    }

                    // Each used setting is looked up by its table and field index with the
                    // caller's number; the found records come in table order.
                    RecordId[] recordIds = db.GetTable(setting.SearchTableId)
                        .GetRecordIdsFromIndex(setting.SearchFieldId, telInfo.TelNo, sort: true);
                    // Only settings that found at least one record produce an item, so every item
                    // holds a non-empty RecordIds array.
                    if (recordIds.Length > 0)
                    {
                        // Items keep the order of validSearchSettings, skipping unused or
                        // unmatched settings.
                        result.Items.Add(new CtiTelSearchResultItem(setting, recordIds));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 検索結果のリスト。
        /// </summary>
        public IList<CtiTelSearchResultItem> Items = new List<CtiTelSearchResultItem>();
    }
}
