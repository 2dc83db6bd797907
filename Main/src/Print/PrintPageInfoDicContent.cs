/*
 * Keeps saved page settings keyed by the integer value of a TableId. GetTableInfo builds a new
 * PrintPageInfo from stored content, and UpdateFrom copies the content of cached PrintPageInfo
 * objects back before the manager saves it.
 */
using System.Collections.Generic;
using System.Printing;
using DataStructure;

namespace Main.Print
{
    /// <summary>
    /// ページ設定の辞書コンテンツ
    /// </summary>
    public class PrintPageInfoDicContent
    {
        /// <summary>
        /// 辞書：Key=テーブルID, Value=値
        /// </summary>
        public Dictionary<int, PrintPageInfoContent> PageInfoContentDic { get; set; }

        /// <summary>
        /// The dictionary can be null when the property was never set, so both public methods
        /// create it before use.
        /// </summary>
        private void Initialize()
        {
            if (PageInfoContentDic == null) PageInfoContentDic = new Dictionary<int, PrintPageInfoContent>();
        }

        /// <summary>
        /// テーブルのページ設定を取得する。
        /// </summary>
        /// <param name="tableId">テーブルID</param>
        /// <param name="printQueue">印刷キュー</param>
        /// <returns>ページ設定</returns>
        public PrintPageInfo GetTableInfo(TableId tableId, PrintQueue printQueue)
        {
            Initialize();
            var key = tableId.Value;
            // A missing key gives null, and the caller then builds default settings.
            return PageInfoContentDic.TryGetValue(key, out var content) ? new PrintPageInfo(printQueue, content) : null;
        }

        /// <summary>
        /// 更新する。
        /// </summary>
        /// <param name="tablePageInfoDic">テーブルページ設定の辞書</param>
        /// <returns>変更があったか。</returns>
        public bool UpdateFrom(Dictionary<TableId, PrintPageInfo> tablePageInfoDic)
        {
            Initialize();
            var result = false;
            foreach (var p in tablePageInfoDic)
            {
                var key = p.Key.Value;
                // Entries without a ticket give null content and are skipped, which leaves any
                // earlier saved content for that table as it was.
                var content = p.Value.GetContent();
                if (content != null)
                {
                    PageInfoContentDic[key] = content;
                    // True whenever any content was written, even if its values equal what was
                    // stored.
                    result = true;
                }
            }

            return result;
        }
    }
}
