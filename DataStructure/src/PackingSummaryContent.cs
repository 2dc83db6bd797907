/*
 * Holds a packed database's version string, name, owner and item counts. NeedPro compares the
 * counts against the standard restriction. AppVer is kept as a string and parsed into a
 * VersionInfo only when requested.
 */
using CommonData;
using DataStructure.Config;

namespace DataStructure
{
    /// <summary>
    /// パッキング時に必要になるデータベースの情報。
    /// </summary>
    public class PackingSummaryContent
    {
        /// <summary>
        /// パッキングしたアプリのバージョン情報を取得もしくは設定します。
        /// </summary>
        public string AppVer { get; set; }

        /// <summary>
        /// アプリ名を取得もしくは設定します。
        /// </summary>
        public string DbName { get; set; }

        /// <summary>
        /// テーブル数を取得もしくは設定します。
        /// </summary>
        public int Tables { get; set; }

        /// <summary>
        /// 全レコード数を取得もしくは設定します。
        /// </summary>
        public int AllRecords { get; set; }

        /// <summary>
        /// バンドフィールド数を取得もしくは設定します。
        /// </summary>
        public int BandFields { get; set; }

        /// <summary>
        /// ファイル印刷数を取得もしくは設定します。
        /// </summary>
        public int OutputTemplates { get; set; }

        /// <summary>
        /// オーナーを取得もしくは設定します。
        /// </summary>
        public string Owner { get; set; }

        public VersionInfo GetVersionInfo()
        {
            // Parses the AppVer string on each call, so a changed AppVer is picked up right away.
            return VersionInfo.Parse( this.AppVer );
        }

        /// <summary>
        /// PRO版（プレミア版）が必要か否かを取得します。
        /// </summary>
        /// <returns>必要か否か。</returns>
        public bool NeedPro()
        {
            // True when any one count is strictly above its standard limit. For example, with a
            // record limit of 1000, 1000 records passes and 1001 requires the professional
            // edition; band fields and output templates are checked the same way.
            Restriction restriction = Restriction.GetStandard();

            return ( restriction.TotalRecordCount < this.AllRecords ||
                     restriction.BandFieldCount < this.BandFields ||
                     restriction.OutputTemplateCount < this.OutputTemplates );
        }
    }
}
