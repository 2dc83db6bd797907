using System;

namespace Main.Card.Item
{
    /// <summary>
    /// Width range of a label column. NaN (or a negative value) means no limit on that side.
    /// </summary>
    public class LabelColumnWidthData
    {
        /// <summary>
        /// Built-in width used when no level of the card sets one.
        /// </summary>
        public static LabelColumnWidthData Default { get; } = new LabelColumnWidthData(0, 100);

        public double MinWidth { get; }
        public double MaxWidth { get; }

        public LabelColumnWidthData(double minWidth, double maxWidth)
        {
            MinWidth = minWidth;
            MaxWidth = maxWidth;
        }

        /// <summary>
        /// Returns null for null content, which means the value is inherited.
        /// </summary>
        public static LabelColumnWidthData GetInstance(LabelColumnWidthDataContent content)
        {
            return content == null ? null : new LabelColumnWidthData(content.MinWidth, content.MaxWidth);
        }

        public LabelColumnWidthDataContent GetContent()
        {
            return new LabelColumnWidthDataContent { MinWidth = MinWidth, MaxWidth = MaxWidth };
        }

        /// <summary>
        /// Minimum usable as a grid column's MinWidth: an unset minimum gives 0.
        /// </summary>
        public double GetMinWidth()
        {
            return double.IsNaN(MinWidth) || MinWidth < 0 ? 0 : MinWidth;
        }

        /// <summary>
        /// Width for labels whose widest text is nameMaxWidth, kept within the range. For example,
        /// 0 ～ 100 gives 80 for 80 and 100 for 130.
        /// </summary>
        public double GetColumnWidth(double nameMaxWidth)
        {
            var width = Math.Max(nameMaxWidth, GetMinWidth());
            if (!double.IsNaN(MaxWidth) && MaxWidth >= 0)
            {
                width = Math.Min(width, Math.Max(MaxWidth, GetMinWidth()));
            }
            return width;
        }
    }

    /// <summary>
    /// Saved form of <see cref="LabelColumnWidthData"/>.
    /// </summary>
    public class LabelColumnWidthDataContent
    {
        public double MinWidth { get; set; }
        public double MaxWidth { get; set; }
    }
}
