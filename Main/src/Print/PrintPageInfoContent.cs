/*
 * Plain data shapes for saving one table's page settings. PrintPageInfoContent holds paper size,
 * orientation, margin, scale factor and the conditional-format flag. PageMediaSizeContent stores a
 * paper size by name and dimensions so it can be matched again against whichever printer is in use
 * when the settings are loaded.
 */
using System.Printing;
using System.Windows;

namespace Main.Print
{
    /// <summary>
    /// ページ設定の値
    /// </summary>
    public class PrintPageInfoContent
    {
        /// <summary>
        /// 用紙サイズ
        /// </summary>
        public PageMediaSizeContent PageSize { get; set; }

        /// <summary>
        /// 縦向きか。
        /// </summary>
        public bool IsPortrait { get; set; }

        /// <summary>
        /// 実際の余白
        /// </summary>
        public Thickness RealMargin { get; set; }

        /// <summary>
        /// 印刷倍率
        /// </summary>
        public PageFactor Factor { get; set; }

        /// <summary>
        /// 条件付き書式を適用して印刷する。
        /// </summary>
        public bool ApplyConditionalFormat { get; set; }
    }

    public class PageMediaSizeContent
    {
        public PageMediaSizeName? MediaSizeName { get; set; }

        public double? Width { get; set; }

        public double? Height { get; set; }

        /// <summary>
        /// A null size gives null, which FindPageSize treats as a request for the queue's default
        /// size.
        /// </summary>
        public static PageMediaSizeContent Create(PageMediaSize pageMediaSize)
        {
            if (pageMediaSize == null) return null;
            return new PageMediaSizeContent
            {
                MediaSizeName = pageMediaSize.PageMediaSizeName,
                Width = pageMediaSize.Width,
                Height = pageMediaSize.Height
            };
        }
    }
}
