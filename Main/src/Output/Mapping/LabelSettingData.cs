/*
 * Describes a grid of labels on a sheet: the first label's cell, each label's size, the count in
 * each direction and the gap between labels. It also derives the step between labels and the total
 * count, and Validate rejects out-of-range settings.
 */
using System;

namespace Main.Output.Mapping
{
    public class LabelSettingData
    {
        public int BaseColumn { get; set; }
        public int BaseRow { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int HorizontalCount { get; set; }
        public int VerticalCount { get; set; }
        public int HorizontalSpacing { get; set; }
        public int VerticalSpacing { get; set; }
        /// <summary>
        /// Distance from one label's start to the next, e.g. Width 5 with HorizontalSpacing 1 puts
        /// labels 6 columns apart.
        /// </summary>
        public int HorizontalUnits => Width + HorizontalSpacing;
        public int VerticalUnits => Height + VerticalSpacing;
        public int Count => HorizontalCount * VerticalCount;

        /// <summary>
        /// Base position and spacing may be zero, but counts and sizes must be at least 1; checks
        /// run in a fixed order and the first failure throws InvalidOperationException, so only one
        /// problem is reported.
        /// </summary>
        public void Validate()
        {
            void Error(string msg) => throw new InvalidOperationException(msg);
            if (BaseColumn < 0)
                Error("先頭ラベル位置(横) を指定して下さい。");
            if (BaseRow < 0)
                Error("先頭ラベル位置(縦) を指定して下さい。");
            if (HorizontalCount < 1)
                Error("ラベル個数(横) を指定して下さい。");
            if (VerticalCount < 1)
                Error("ラベル個数(縦) を指定して下さい。");
            if (Width < 1)
                Error("ラベルサイズ(横) を指定して下さい。");
            if (Height < 1)
                Error("ラベルサイズ(縦) を指定して下さい。");
            if (HorizontalSpacing < 0)
                Error("ラベル間隔(横) は 0 以上を指定して下さい。");
            if (VerticalSpacing < 0)
                Error("ラベル間隔(縦) は 0 以上を指定して下さい。");
        }
    }
}
