/*
 * Holds per-user output choices: the last chosen template name, the last label paper, and one
 * saved start setting per table for each of the two origins. Reads never create storage and return
 * null when nothing was saved. Writes create the needed dictionary first, so an object whose
 * dictionaries are null works for both reads and writes.
 */
using System.Collections.Generic;
using DataStructure;
using Main.Output.Starting;
using Main.Output.TemplateGenerating.LabelTemplate;

namespace Main.Output {
    /// <summary>
    /// 出力設定コンテンツ。
    /// <para>ユーザー毎に各端末に保存される。</para>
    /// </summary>
    public class OutputSettingContent {
        /// <summary>
        /// 出力開始(カード画面)設定コンテンツ情報のディクショナリー。
        /// <para>Key=テーブルID。 Value=出力開始(カード画面)設定コンテンツ。</para>
        /// </summary>
        public Dictionary<int, OutputStartingSettingContent> StartingCardDic { get; set; }

        /// <summary>
        /// 出力開始(テーブル画面)設定コンテンツ情報のディクショナリー。
        /// <para>Key=テーブルID。 Value=出力開始(テーブル画面)設定コンテンツ。</para>
        /// </summary>
        public Dictionary<int, OutputStartingSettingContent> StartingTableDic { get; set; }

        /// <summary>
        /// 最後に選択したテンプレート名。
        /// </summary>
        public string LastSelectedTemplateName { get; set; }

        /// <summary>
        /// 最後に設定したラベル用紙情報。
        /// </summary>
        public LabelPaperInfo LastLabelPaper { get; set; }

        /// <summary>
        /// 出力開始設定コンテンツを取得する。
        /// </summary>
        /// <param name="tableId">テーブルID。</param>
        /// <param name="openFrom">開始元。</param>
        /// <returns>出力開始設定コンテンツ。</returns>
        public OutputStartingSettingContent GetStartingContent(TableId tableId, OutputManager.OpenFrom openFrom) {
            // Passing create as false keeps a read from adding an empty dictionary.
            var dic = GetStartingDic(openFrom, false);
            if(dic == null) {
                return null;
            }
            // A missing key leaves result at its default, null.
            dic.TryGetValue(tableId.Value, out var result);
            return result;
        }

        /// <summary>
        /// 出力開始設定コンテンツを設定する。
        /// </summary>
        /// <param name="content">出力開始設定コンテンツ。</param>
        /// <param name="tableId">テーブルID。</param>
        /// <param name="openFrom">開始元。</param>
        public void SetStartingContent(OutputStartingSettingContent content, TableId tableId, OutputManager.OpenFrom openFrom) {
            // Keyed by the table id's int value; a second write for the same table and origin
            // replaces the first.
            GetStartingDic(openFrom, true)[tableId.Value] = content;
        }

        /// <summary>
        /// 出力開始設定コンテンツのディクショナリーを取得する。
        /// </summary>
        /// <param name="openFrom">開始元。</param>
        /// <param name="create">なければ作成するなら、true。</param>
        /// <returns>出力開始設定コンテンツのディクショナリー。</returns>
        private Dictionary<int, OutputStartingSettingContent> GetStartingDic(OutputManager.OpenFrom openFrom, bool create) {
            switch (openFrom) {
                case OutputManager.OpenFrom.Card:
                    if (create && StartingCardDic == null) {
                        StartingCardDic = new Dictionary<int, OutputStartingSettingContent>();
                    }
                    return StartingCardDic;
                case OutputManager.OpenFrom.Table:
                    if (create && StartingTableDic == null) {
                        StartingTableDic = new Dictionary<int, OutputStartingSettingContent>();
                    }
                    return StartingTableDic;
                default:
                    // Any value other than Card or Table throws, including other numbers cast to
                    // the enum.
                    throw new System.ArgumentOutOfRangeException(nameof(openFrom), openFrom, null);
            }
        }
    }
}
