/*
 * Holds the begin and end margins and paddings around a repeated block, with their sums, and
 * builds a short text summary of them.
 */
using System.Collections.Generic;

namespace Main.Output.Mapping
{
    public class RepetitionSize
    {
        public int MarginBegin { get; set; }
        public int MarginEnd { get; set; }
        public int PaddingBegin { get; set; }
        public int PaddingEnd { get; set; }
        public int MarginSize => MarginBegin + MarginEnd;
        public int PaddingSize => PaddingBegin + PaddingEnd;

        /// <summary>
        /// Adds only positive parts, in the order margin begin, padding begin, padding end, margin
        /// end, joined by commas; e.g. MarginBegin 1 and PaddingEnd 2 give two entries. When none
        /// is positive, a fixed text is returned instead.
        /// </summary>
        public string GetText()
        {
            var items = new List<string>();
            if (MarginBegin > 0)
                items.Add($"ヘッダ:{MarginBegin}");
            if (PaddingBegin > 0)
                items.Add($"前余白:{PaddingBegin}");
            if (PaddingEnd > 0)
                items.Add($"後余白:{PaddingEnd}");
            if (MarginEnd > 0)
                items.Add($"フッタ:{MarginEnd}");
            if (items.Count <= 0)
                return "余白なし";
            return string.Join(", ", items);
        }

        private static string GetBeginEndString(int begin, int end)
        {
            if (begin <= 0 && end <= 0)
                return "0";
            return $"[{begin}, {end}]";
        }
    }
}
