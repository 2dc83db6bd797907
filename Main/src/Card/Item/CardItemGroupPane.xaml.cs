/*
 * Works out how wide a card group pane should be. The pane's own chrome is the part outside
 * BehindGrid plus the margins of ContentGrid. That chrome is added to, or taken from, the widths
 * of the columns in ContentGrid. GetBaseWidth turns a parent width into the width left for
 * content. GetRequiredWidth gives a lower bound and GetSufficientWidth an upper bound, both built
 * from the column definitions. The static overloads measure any Grid the same way.
 */
using System;
using System.Windows.Controls;

namespace Main.Card.Item
{
    /// <summary>
    /// CardItemGroupPane.xaml の相互作用ロジック
    /// </summary>
    public partial class CardItemGroupPane
    {
        private readonly CardItemGroupProperty _groupProperty;

        public string Title
        {
            get => GroupBox.Header?.ToString();
            set => GroupBox.Header = value;
        }

        internal CardItemGroupPane(CardItemGroupProperty groupProperty)
        {
            InitializeComponent();
            _groupProperty = groupProperty;
        }

        /// <summary>親の横幅からグループの基本横幅を求めます．</summary>
        public double GetBaseWidth(double parentWidth)
        {
            // Chrome is everything outside BehindGrid plus ContentGrid's side margins. Example:
            // ActualWidth 300, BehindGrid 280, margins 4 and 4 give 28, so a parentWidth of 200
            // yields 172.
            var behindWidth = ActualWidth - BehindGrid.ActualWidth + ContentGrid.Margin.Left + ContentGrid.Margin.Right;
            // Clamped to 1 so that a narrow parent never yields zero or a negative width.
            return Math.Max(parentWidth - behindWidth, 1);
        }

        /// <summary>内容を表示するのに苦しい最低限の横幅</summary>
        public double GetRequiredWidth()
        {
            // In auto column mode only the first two columns count toward the minimum. This goes
            // through the private overload with the group's auto flag.
            return ActualWidth - BehindGrid.ActualWidth + GetRequiredWidth(ContentGrid, _groupProperty.IsColumnCountAuto());
        }

        /// <summary>内容を表示するのに十分な最大の横幅</summary>
        public double GetSufficientWidth()
        {
            // An auto column count has no upper bound, so callers see infinity.
            if (_groupProperty.IsColumnCountAuto()) return double.PositiveInfinity;
            return ActualWidth - BehindGrid.ActualWidth + GetSufficientWidth(ContentGrid);
        }

        /// <summary>グリッドが最低限表示するのに必要な横幅を求めます．</summary>
        public static double GetRequiredWidth(Grid grid)
        {
            // AutoWidth の確定はコンテンツレイアウト前になるので，依然として ActualWidth = 0 という危険があるため false
            return GetRequiredWidth(grid, false);
        }

        private static double GetRequiredWidth(Grid grid, bool isColumnCountAuto)
        {
            double width = 0;

            var definitions = grid.ColumnDefinitions;

            var count = definitions.Count;
            // Auto mode caps the count at two columns; fewer columns stay as they are.
            if (isColumnCountAuto) count = Math.Min(count, 2);

            for (int c = 0; c < count; c++)
            {
                var definition = definitions[c];

                var min = definition.MinWidth;
                // Star columns take only their MinWidth, and nothing when MinWidth is zero.
                if (definition.Width.IsStar)
                {
                    if (min > 0) width += min;
                    continue;
                }

                double decided;
                // A pixel width is used directly, while an Auto column uses its measured
                // ActualWidth; either is then raised to MinWidth. Example: Auto (actual 80, min
                // 100), 50px and star (min 20) give 100 + 50 + 20 = 170.
                if (definition.Width.IsAbsolute)
                    decided = definition.Width.Value;
                else
                    decided = definition.ActualWidth;

                if (decided < min) decided = min;

                width += decided;
            }

            // The grid's own MinWidth acts as a floor on the total.
            if (width < grid.MinWidth)
                return grid.MinWidth;
            return width;
        }

        /// <summary>グリッドの横幅がこの値を超えていれば十分に表示できます．</summary>
        public static double GetSufficientWidth(Grid grid)
        {
            double width = 0;
            foreach (ColumnDefinition definition in grid.ColumnDefinitions)
            {
                var max = definition.MaxWidth;

                // A WPF MaxWidth defaults to infinity, so any star column makes the sum infinite
                // unless its MaxWidth is set.
                if (definition.Width.IsStar)
                {
                    // 弱点：ストアの割合を無視しています．充分な横幅は，本タブの幅などになるでしょう．
                    width += max;
                    continue;
                }

                if (definition.Width.IsAbsolute)
                {
                    width += Math.Min(max, definition.Width.Value);
                    continue;
                }

                // A measured Auto column counts as its actual width, capped by MaxWidth.
                if (definition.ActualWidth > 0)
                {
                    width += Math.Min(max, definition.ActualWidth);
                    continue;
                }

                // 異様な値が補正で解決されなさそうです
                width += max;
            }

            // The grid's MaxWidth caps the summed width.
            var adjusted = grid.MaxWidth < width ? grid.MaxWidth : width;

            // A NaN total is reported as infinity, meaning no usable upper bound.
            if (!double.IsNaN(adjusted))
                return adjusted;
            return double.PositiveInfinity;
        }
    }
}
