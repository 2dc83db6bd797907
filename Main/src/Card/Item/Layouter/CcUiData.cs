/*
 * Plain data holders for column-count caching, with one slot for the normal window state and one
 * for the maximized state. Each slot keeps the four widths a column count was computed from,
 * together with that count. Clone makes a deep copy, and a missing slot stays null in the copy.
 */
namespace Main.Card.Item.Layouter
{
    public class ColumnCountCalculatorContent
    {
        public ColumnCountCalculatorUnitContent Normal { get; set; }
        public ColumnCountCalculatorUnitContent Maximized { get; set; }

        /// <summary>
        /// Each slot is cloned separately, so editing the copy never touches this instance's slots.
        /// </summary>
        public ColumnCountCalculatorContent Clone()
        {
            return new ColumnCountCalculatorContent
            {
                Normal = Normal?.Clone(),
                Maximized = Maximized?.Clone()
            };
        }
    }

    public class ColumnCountCalculatorUnitContent
    {
        public double BaseWidth { get; set; }
        public double NameWidth { get; set; }
        public double EditorWidth { get; set; }
        public double GapMarginWidth { get; set; }
        /// <summary>
        /// Stays 0 until ColumnCountCalculator stores a computed count in it.
        /// </summary>
        public int ColumnCount { get; set; } = 0;

        public ColumnCountCalculatorUnitContent Clone()
        {
            return new ColumnCountCalculatorUnitContent
            {
                BaseWidth = BaseWidth,
                NameWidth = NameWidth,
                EditorWidth = EditorWidth,
                GapMarginWidth = GapMarginWidth,
                ColumnCount = ColumnCount
            };
        }
    }
}
