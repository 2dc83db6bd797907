/*
 * Gathers product codes, JAN codes and URLs from label data entries, using set insertion to detect
 * repeats and reporting problems through an optional log callback. No entry is rejected; problems
 * are only logged.
 */
using System;
using System.Collections.Generic;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    // ラベル・データの集計
    internal class LabelDataSet
    {
        private readonly Action<string> _labelLogAction;

        // 商品コードの集合
        public HashSet<string> ProductCodeSet { get; } = new HashSet<string>();
        // JANコードの集合
        public HashSet<string> JanCodeSet { get; } = new HashSet<string>();
        // URLの集合 
        public HashSet<string> UrlCodeSet { get; } = new HashSet<string>();

        /// <summary>
        /// The callback may be null, in which case problems are skipped without any report.
        /// </summary>
        public LabelDataSet(Action<string> labelLogAction)
        {
            _labelLogAction = labelLogAction;
        }

        public void Add(LabelPaperInfo paperInfo)
        {
            // 各コードの重複チェック
            if (!ProductCodeSet.Add(paperInfo.ProductCode))
            {
                // Reached when HashSet.Add returns false because the product code was already
                // recorded; the set still holds it once.
                _labelLogAction?.Invoke("ProductCode 重複: " + paperInfo.ProductCode);
            }

            // JAN codes are collected without any duplicate report.
            JanCodeSet.Add(paperInfo.JanCode);

            // A null or empty URL is logged and not added, so the URL set holds only non-empty
            // values; both URL messages identify the entry by its JAN code.
            if (string.IsNullOrEmpty(paperInfo.Url))
            {
                _labelLogAction?.Invoke("URLがない: " + paperInfo.JanCode);
            }
            else if(!UrlCodeSet.Add(paperInfo.Url))
            {
                _labelLogAction?.Invoke("URL 重複: " + paperInfo.JanCode);
            }
        }
    }
}
