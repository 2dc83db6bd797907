/*
 * Describes one Excel paper size: a display name, the Aspose paper type, and width and height in
 * millimetres, with inch values derived from the millimetre ones. EqualsPaperSize compares a
 * worksheet's page setup with this definition within a 0.2 mm tolerance.
 */
using System;
using Aspose.Cells;
using UtilitiesLib.Basic;

namespace Main.Output
{
    /// <summary>
    /// Excel 用紙定義。用紙名称、用紙設定タイプ、幅（ミリメートル）、高さ（ミリメートル）の組み合わせ。
    /// </summary>
    class PaperDefinition
    {
        #region 定義値

        /// <summary>幅・高さの等値比較に使う閾値</summary>
        private const double EqualityThreshold = 0.2;

        /// <summary>名称</summary>
        public string Name { get; }

        /// <summary>用紙設定タイプ</summary>
        public PaperSizeType PaperSize { get; }

        /// <summary>幅（ミリメートル）</summary>
        public double Width { get; }

        /// <summary>高さ（ミリメートル）</summary>
        public double Height { get; }

        /// <summary>幅（インチ）</summary>
        public double WidthInch => ConstData.MillimeterToInch(Width);

        /// <summary>高さ（インチ）</summary>
        public double HeightInch => ConstData.MillimeterToInch(Height);

        #endregion 定義値

        //--------------------------------------------------------------------------------

        #region 構築

        public PaperDefinition(string name, PaperSizeType paperSize, double width, double height)
        {
            // Values are stored as given and never checked, so a width and height of 0 are
            // accepted, as the custom entry in PaperDefinitions uses.
            Name = name;
            PaperSize = paperSize;
            Width = width;
            Height = height;
        }

        #endregion 構築

        //--------------------------------------------------------------------------------

        #region 比較

        /// <summary>ページ設定の用紙サイズが自分と等しいか</summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public bool EqualsPaperSize(PageSetup page)
        {
            // Each page dimension is converted from inches to millimetres, and both differences
            // must be strictly below 0.2 mm. For example, a width of 210.1 mm matches a 210 mm
            // definition (difference 0.1), while 210.3 mm does not. The orientation is not
            // swapped, so a landscape page matches only the rotated entry.
            return Math.Abs(ConstData.InchToMillimeter(page.PaperWidth) - Width) < EqualityThreshold &&
                Math.Abs(ConstData.InchToMillimeter(page.PaperHeight) - Height) < EqualityThreshold;
        }

        #endregion 比較
    }
}
