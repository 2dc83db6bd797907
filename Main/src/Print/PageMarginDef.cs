using System.Windows;
using UtilitiesLib.Basic;

namespace Main.Print
{
    /// <summary>
    /// 名前付きの余白の定義。値はミリメートルで指定し、RealMargin はピクセルで持つ。
    /// </summary>
    public class PageMarginDef
    {
        /// <summary>
        /// 名前
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 実際の余白 (ピクセル)
        /// </summary>
        public Thickness RealMargin { get; }

        /// <summary>
        /// 余白をミリメートルで、左、上、右、下の順に指定する。
        /// </summary>
        public PageMarginDef(string name, double leftMm, double topMm, double rightMm, double bottomMm)
        {
            Name = name;
            // Stored in pixels once here; MarginEquals converts back and rounds, so conversion
            // loss does not stop a definition from matching.
            RealMargin = new Thickness(leftMm.MillimeterToPx(), topMm.MillimeterToPx(), rightMm.MillimeterToPx(), bottomMm.MillimeterToPx());
        }

        /// <summary>
        /// 余白がこの定義と同じか。画面に出すのと同じ、ミリメートル単位に丸めて比べる。
        /// </summary>
        public bool MarginEquals(Thickness realMargin)
        {
            return SameMillimeter(RealMargin.Left, realMargin.Left)
                && SameMillimeter(RealMargin.Top, realMargin.Top)
                && SameMillimeter(RealMargin.Right, realMargin.Right)
                && SameMillimeter(RealMargin.Bottom, realMargin.Bottom);
        }

        private static bool SameMillimeter(double px1, double px2)
        {
            // Both sides are rounded to whole millimetres; for example 9.6 mm and 10.4 mm both
            // become 10 and count as equal.
            return System.Math.Round(px1.PxToMillimeter()) == System.Math.Round(px2.PxToMillimeter());
        }
    }
}
