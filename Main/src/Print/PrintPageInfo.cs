/*
 * Holds one table's print page settings around a PrintTicket cloned from a printer's default
 * ticket, plus margin, scale factor, page range and a conditional-format flag. The constructor
 * sets defaults, takes a ticket from the queue through SetInfo, then overlays saved
 * PrintPageInfoContent and matches the saved paper size to one the printer supports. Copy count
 * and orientation are stored in the ticket, so while there is no ticket their getters return
 * defaults and their setters do nothing. GetContent turns the settings back into content for
 * saving, and GetPrinterMargin takes the printer's unprintable border away from the requested
 * margin.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using UtilitiesLib.Basic;

namespace Main.Print
{
    public class PrintPageInfo
    {
        /// <summary>
        /// Highest page number: GetRealPageRange clamps the end to it, and IsPageRangeAll treats an
        /// end at or above it as all pages.
        /// </summary>
        public const int PageEndMax = 9999;

        /// <summary>
        /// 初期化済みか
        /// </summary>
        public bool IsInitialized => PrintTicket != null;

        /// <summary>
        /// 印刷チケット
        /// </summary>
        public PrintTicket PrintTicket { get; set; }

        /// <summary>
        /// ページの範囲
        /// </summary>
        public PageRange PageRange { get; private set; }

        /// <summary>
        /// 実際の余白
        /// </summary>
        public Thickness RealMargin { get; set; }

        /// <summary>
        /// 印刷倍率
        /// </summary>
        public PageFactor Factor { get; set; }

        /// <summary>
        /// 部数
        /// </summary>
        public int? CopyCount
        {
            // Reads 1 when there is no ticket; with a ticket it returns the ticket's own value,
            // which may be null.
            get => PrintTicket == null ? 1 : PrintTicket.CopyCount;
            set
            {
                if (PrintTicket != null) PrintTicket.CopyCount = value;
            }
        }

        /// <summary>
        /// 縦向きか
        /// </summary>
        public bool IsPortrait
        {
            get
            {
                var orientation = PrintTicket?.PageOrientation;
                // Reads as portrait when there is no ticket or the orientation is unset; only the
                // two landscape values give false. Setting false always writes Landscape, never
                // ReverseLandscape.
                return orientation != PageOrientation.Landscape && orientation != PageOrientation.ReverseLandscape;
            }
            set
            {
                if (PrintTicket != null)
                {
                    PrintTicket.PageOrientation = value
                        ? PageOrientation.Portrait
                        : PageOrientation.Landscape;
                }
            }
        }

        /// <summary>
        /// Tells an explicitly set start apart from the default 1 kept in PageRange, so PageStart
        /// can read back as null.
        /// </summary>
        private bool _isSetPageStart;

        /// <summary>
        /// ページの先頭
        /// </summary>
        public int? PageStart
        {
            get => _isSetPageStart ? PageRange.PageFrom : default(int?);
            set
            {
                // Null, zero or negative clears the start: PageStart = 0 stores PageFrom 1 and
                // PageStart then reads null.
                if (value > 0)
                {
                    _isSetPageStart = true;
                    PageRange = new PageRange(value.Value, PageRange.PageTo);
                }
                else
                {
                    _isSetPageStart = false;
                    PageRange = new PageRange(1, PageRange.PageTo);
                }
            }
        }

        /// <summary>
        /// ページの末尾
        /// </summary>
        public int? PageEnd
        {
            // PageTo 0 means no end; the setter stores 0 for null or non-positive values, so
            // PageEnd = -5 reads back as null.
            get => PageRange.PageTo > 0 ? PageRange.PageTo : default(int?);
            set => PageRange = new PageRange(PageRange.PageFrom, value > 0 ? value.Value : 0);
        }

        /// <summary>
        /// 印刷するページは全部か。
        /// </summary>
        public bool IsPageRangeAll
        {
            get
            {
                var start = PageStart;
                var end = PageEnd;
                // Example: start null and end 9999 gives true; start 1 and end 50 gives false;
                // start 2 gives false whatever the end.
                return (start == null || start.Value == 1) && (end == null || end.Value >= PageEndMax);
            }
        }

        /// <summary>
        /// 条件付き書式を適用して印刷する。
        /// </summary>
        public bool ApplyConditionalFormat { get; set; }

        /// <summary>
        /// 印刷するページ
        /// </summary>
        /// <returns>印刷するページ</returns>
        public PageRange GetRealPageRange()
        {
            // Example: PageStart 3 and PageEnd null give (3, 9999); PageEnd 20000 is clamped to
            // 9999.
            var start = PageStart ?? 1;
            var end = PageEnd ?? PageEndMax;
            return new PageRange(Math.Max(1, start), Math.Min(PageEndMax, end));
        }

        /// <summary>
        /// Margin presets; the constructor uses the first one's RealMargin as the default margin.
        /// </summary>
        public static readonly PageMarginDef[] MarginDefs = new[]
        {
            new PageMarginDef("標準", 15, 20, 15, 20),
            new PageMarginDef("狭い", 10, 15, 10, 15),
            new PageMarginDef("広い", 25, 25, 25, 25),
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="printQueue">印刷キュー</param>
        /// <param name="content">印刷コンテンツ</param>
        public PrintPageInfo(PrintQueue printQueue, PrintPageInfoContent content = null)
        {
            // Start 1 and end 0 (no end) means all pages.
            PageRange = new PageRange(1, 0);
            RealMargin = MarginDefs[0].RealMargin;
            Factor = new PageFactor(1);
            // With a null queue SetInfo does nothing, so PrintTicket stays null, IsInitialized is
            // false, and the saved orientation below has no effect because it can only be written
            // into a ticket.
            SetInfo(printQueue);
            if (content != null)
            {
                IsPortrait = content.IsPortrait;
                RealMargin = content.RealMargin;
                ApplyConditionalFormat = content.ApplyConditionalFormat;
                if (content.Factor != null) Factor = content.Factor;
                if (PrintTicket != null && printQueue != null)
                {
                    // The saved paper size is matched against this printer's supported sizes
                    // rather than copied, so it stays valid for the printer.
                    PrintTicket.PageMediaSize = FindPageSize(content.PageSize, printQueue);
                }
            }
        }

        /// <summary>
        /// 印刷コンテンツを取得する。
        /// </summary>
        /// <returns>印刷コンテンツ</returns>
        public PrintPageInfoContent GetContent()
        {
            var printTicket = PrintTicket;
            // No ticket gives null, which UpdateFrom skips, so that table's settings are not
            // saved. Page range and copy count are not part of the content.
            if (printTicket == null) return null;
            return new PrintPageInfoContent
            {
                PageSize = PageMediaSizeContent.Create(printTicket.PageMediaSize),
                IsPortrait = IsPortrait,
                RealMargin = RealMargin,
                Factor = Factor,
                ApplyConditionalFormat = ApplyConditionalFormat,
            };
        }

        /// <summary>
        /// Replaces the ticket with a copy of the queue's default ticket; when a ticket already
        /// exists, its copy count and orientation carry over and its paper size is matched to the
        /// new queue. A null queue leaves everything as it was.
        /// </summary>
        public void SetInfo(PrintQueue printQueue)
        {
            if (printQueue == null)
            {
                return;
            }

            // Cloned so that later edits change this copy rather than the queue's
            // DefaultPrintTicket object.
            var ticket = printQueue.DefaultPrintTicket.Clone()!;

            if (PrintTicket == null)
            {
                // The first ticket is set to one copy whatever the printer's default count.
                ticket.CopyCount = 1;
            }
            else
            {
                ticket.CopyCount = PrintTicket.CopyCount;
                ticket.PageMediaSize = FindPageSize(PrintTicket.PageMediaSize, printQueue);
                ticket.PageOrientation = PrintTicket.PageOrientation;
            }

            PrintTicket = ticket;
        }

        /// <summary>
        /// Takes the name and size from a live ticket size; a null size gives the queue's default
        /// size.
        /// </summary>
        private static PageMediaSize FindPageSize(PageMediaSize targetSize, PrintQueue printQueue)
        {
            var defaultSize = printQueue.DefaultPrintTicket.PageMediaSize!;
            if (targetSize == null) return defaultSize;
            return FindPageSize(targetSize.PageMediaSizeName, targetSize.Width, targetSize.Height, printQueue,
                defaultSize);
        }

        /// <summary>
        /// Same as above, but for a size read back from saved content.
        /// </summary>
        private static PageMediaSize FindPageSize(PageMediaSizeContent targetSize, PrintQueue printQueue)
        {
            var defaultSize = printQueue.DefaultPrintTicket.PageMediaSize!;
            if (targetSize == null) return defaultSize;
            return FindPageSize(targetSize.MediaSizeName, targetSize.Width, targetSize.Height, printQueue,
                defaultSize);
        }

        /// <summary>
        /// First looks for the supported size nearest to width and height by squared distance; if
        /// none is close enough, looks for a supported size with the same name; otherwise returns
        /// the nearest size found, or defaultSize when no dimensions were given or no supported
        /// size has both.
        /// </summary>
        private static PageMediaSize FindPageSize(PageMediaSizeName? mediaSizeName, double? width, double? height,
            PrintQueue printQueue, PageMediaSize defaultSize)
        {
            var result = defaultSize;

            if (width != null && height != null)
            {
                var w = width.Value;
                var h = height.Value;
                var minimum = double.MaxValue;
                foreach (var pageMediaSize in printQueue.GetPrintCapabilities().PageMediaSizeCapability)
                {
                    if (pageMediaSize.Width != null && pageMediaSize.Height != null)
                    {
                        var dw = pageMediaSize.Width.Value - w;
                        var dh = pageMediaSize.Height.Value - h;
                        var distance2 = dw * dw + dh * dh;
                        if (distance2 < minimum)
                        {
                            result = pageMediaSize;
                            minimum = distance2;
                        }
                    }
                }

                // 一定以下の値なら同じサイズとみなして採用する
                if (minimum < 1000)
                {
                    // Example: target 800×1100 and candidate 810×1120 give 10²+20² = 500, under
                    // 1000, so the candidate is taken; a 40 difference on one side gives 1600 and
                    // falls through to the name match.
                    return result;
                }
            }

            if (mediaSizeName != null)
            {
                var sizeName = mediaSizeName.Value;
                // A name value of 0 is skipped, so such a size can only be matched by dimensions.
                if (sizeName != 0)
                {
                    foreach (var pageMediaSize in printQueue.GetPrintCapabilities().PageMediaSizeCapability)
                    {
                        if (pageMediaSize.PageMediaSizeName == sizeName)
                        {
                            return pageMediaSize;
                        }
                    }
                }
            }

            // This may be the nearest size even when it was past the threshold, not the default
            // size.
            return result;
        }

        /// <summary>
        /// Left and top come from the imageable area's origin; right and bottom are the paper size
        /// minus origin minus extent, with width and height swapped when landscape. Example:
        /// portrait width 800, origin 20 and extent 750 give printerRight 30, and a
        /// RealMargin.Right of 57 becomes 27. Each side is clamped at 0; a null queue leaves the
        /// printer margins at 0.
        /// </summary>
        public Thickness GetPrinterMargin(PrintQueue printQueue)
        {
            double printerLeft = 0, printerTop = 0, printerRight = 0, printerBottom = 0;
            var pageImageableArea = printQueue?.GetPrintCapabilities(PrintTicket).PageImageableArea;
            if (pageImageableArea != null)
            {
                printerLeft = pageImageableArea.OriginWidth;
                printerTop = pageImageableArea.OriginHeight;

                var isPortrait = IsPortrait;
                var pageMediaSize = PrintTicket?.PageMediaSize;

                var widthSize = isPortrait ? pageMediaSize?.Width : pageMediaSize?.Height;
                if (widthSize != null)
                {
                    printerRight = Math.Max(0, widthSize.Value - printerLeft - pageImageableArea.ExtentWidth);
                }

                var heightSize = isPortrait ? pageMediaSize?.Height : pageMediaSize?.Width;
                if (heightSize != null)
                {
                    printerBottom = Math.Max(0, heightSize.Value - printerTop - pageImageableArea.ExtentHeight);
                }
            }

            return new Thickness(Math.Max(0, RealMargin.Left - printerLeft),
                Math.Max(0, RealMargin.Top - printerTop),
                Math.Max(0, RealMargin.Right - printerRight),
                Math.Max(0, RealMargin.Bottom - printerBottom));
        }

        public string GetRealMarginText()
        {
            // Converted to millimetres with ConstData.PxToMillimeter and rounded for display.
            var left = Math.Round(ConstData.PxToMillimeter(RealMargin.Left));
            var top = Math.Round(ConstData.PxToMillimeter(RealMargin.Top));
            var right = Math.Round(ConstData.PxToMillimeter(RealMargin.Right));
            var bottom = Math.Round(ConstData.PxToMillimeter(RealMargin.Bottom));
            return $"左 {left}, 上 {top}, 右 {right}, 下 {bottom} mm";
        }
    }
}
