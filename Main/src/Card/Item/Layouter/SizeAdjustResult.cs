/*
 * Records whether width and height adjustment each finished. IsCompleted holds only when neither
 * dimension is flagged incomplete.
 */
using System.Windows;
using Infragistics.Windows.Editors;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// レイアウト調整結果の追加情報を保持するクラスです。
    /// </summary>
    internal class SizeAdjustResult
    {
        public bool WidthIncomplete { get; set; }
        public bool HeightIncomplete { get; set; }
        public bool IsCompleted => !WidthIncomplete && !HeightIncomplete;
    }
}
