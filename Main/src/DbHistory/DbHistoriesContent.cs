/*
 * Holds the composed update history kept in the cloud, together with the revision numbers it was
 * built from and the table schema entries dropped during composition. Create stamps the current
 * format version, and IsValid rejects any received instance whose FormatVer differs, so content in
 * another format is not used.
 */
using DataStructure.History;

namespace Main.DbHistory
{
    /// <summary>
    /// クラウド格納用の更新履歴歴情報
    /// </summary>
    public class DbHistoriesContent
    {
        /// <summary>
        /// Changing this value makes every previously stored content fail IsValid.
        /// </summary>
        private const int CurrentFormatVer = 2;

        public int FormatVer { get; set; }
        
        /// <summary>
        /// 1つ前のダウンロードリビジョン番号(本世代)
        /// </summary>
        public long LastDbAge { get; set; }

        /// <summary>
        /// 1つ前のダウンロードリビジョン番号(1つ前の世代)
        /// </summary>
        public long LastSettingAge { get; set; }

        /// <summary>
        /// 履歴情報
        /// </summary>
        public DbHistoryContent[] Historys { get; set; }

        /// <summary>
        /// 省略されているテーブルスキーマ情報
        /// </summary>
        public DbHistoryDetailItemContent.TableContent[] OmittedSchemata { get; set; }

        /// <summary>
        /// コンテンツ生成
        /// </summary>
        public static DbHistoriesContent Create(
            long lastDbAge,
            long lastSettingAge,
            DbHistoryContent[] histories,
            DbHistoryDetailItemContent.TableContent[] omittedSchemata)
        {
            return new DbHistoriesContent()
            {
                FormatVer = CurrentFormatVer,
                LastDbAge = lastDbAge,
                LastSettingAge = lastSettingAge,
                Historys = histories,
                OmittedSchemata = omittedSchemata
            };
        }

        /// <summary>
        /// 受信データの有効性判定
        /// </summary>
        public bool IsValid() => FormatVer == CurrentFormatVer;
    }
}
