/*
 * Summarises the outcome of a layout pass from two contexts. The window width and height
 * adjustment flags come from the current context. The scroll bar flag comes from the last valid
 * context. A null context makes the matching flag false.
 */
using System.Windows;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// レイアウト調整結果のデータを保持するクラスです。
    /// </summary>
    internal class LayoutUpdatedResult
    {
        private readonly CardItemLayouter.Context _context;
        private readonly CardItemLayouter.Context _lastValidContext;

        public bool ShouldAdjustWindowWidth => _context?.WindowWidthAdjustable ?? false;
        public bool ShouldAdjustWindowHeight => _context?.WindowHeightAdjustable ?? false;
        public bool VerticalScrollBarRequired => _lastValidContext?.VerticalScrollBarRequired ?? false;

        internal LayoutUpdatedResult(CardItemLayouter.Context context, CardItemLayouter.Context lastValidContext)
        {
            _context = context;
            _lastValidContext = lastValidContext;
        }

        public override string ToString()
        {
            // The output includes only the two adjustment flags, not VerticalScrollBarRequired.
            return $"ShouldAdjust:{ShouldAdjustWindowWidth}(width), {ShouldAdjustWindowHeight}(height)";
        }
    }
}
