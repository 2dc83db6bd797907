/*
 * Draws a small figure inside a WPF Grid that shows where a margin applies. The figure is a 3×3
 * arrangement of labelled cells with thin strips between them and a strip of the same width around
 * the outside. The constructor builds the rows, columns, highlight borders, frame and cells once.
 * After that, callers only move highlights with Current and hide them with ClearCurrent. Even row
 * and column indices are strips and odd ones are cells.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Main.Card.ItemLayout.Properties
{
    internal class FigureGridManager
    {
        private const double Margin = 5;
        private const double DataHeight = 25;

        private static readonly Brush CurrentBrush = Brushes.DarkOrange;
        private static readonly Brush BorderBrush = Brushes.Gray;

        private readonly Grid _grid;
        private readonly bool _isGroup;

        /// <summary>
        /// There are two highlight borders, so two strips can be marked at once, as when one value
        /// covers both gaps between columns.
        /// </summary>
        private readonly Border[] _currentBorders;

        /// <summary>
        /// Running number for cell labels; the target cell does not advance it.
        /// </summary>
        private int _dataCount;

        /// <summary>
        /// Cells are numbered in the order they are added and the target cell is skipped. When
        /// hasCenter is true, cells get 1 to 5, the centre shows the bold "設定中" marker on light
        /// yellow, and the wide bottom cell gets 6. Otherwise the centre is 5 and the bottom cell
        /// is 7. hasCenter holds for an item node, or for a group node whose group margins are
        /// being edited.
        /// </summary>
        public FigureGridManager(Grid grid, bool isGroup, NodeType nodeType)
        {
            _grid = grid;
            _isGroup = isGroup;

            // Columns 0, 2, 4 and 6 are fixed strips, and cells 1, 3 and 5 share the remaining
            // width equally.
            AddColumnDefinition(Margin);
            AddColumnDefinition();
            AddColumnDefinition(Margin);
            AddColumnDefinition();
            AddColumnDefinition(Margin);
            AddColumnDefinition();
            AddColumnDefinition(Margin);
            
            // Rows mirror the columns, but cell rows have a fixed height of 25, so the figure does
            // not stretch vertically.
            AddRowDefinition(Margin);
            AddRowDefinition(DataHeight);
            AddRowDefinition(Margin);
            AddRowDefinition(DataHeight);
            AddRowDefinition(Margin);
            AddRowDefinition(DataHeight);
            AddRowDefinition(Margin);

            // The highlights are added first, so the frame and cells added later draw over them
            // where they overlap.
            _currentBorders = new[] { AddCurrent(), AddCurrent() };
            AddBorder();

            //グループ間or項目間or項目端の余白
            var hasCenter = nodeType == NodeType.Group && isGroup || nodeType == NodeType.Item;

            //1-1
            AddData(1, 1);
            //1-3
            AddData(1, 3);
            //1-5
            AddData(1, 5);
            //3-1
            AddData(3, 1);
            //3-3
            AddData(3, 3, hasCenter);
            //3-5
            AddData(3, 5);
            //5-1
            AddData(5, 1, false, 5);
        }

        private Border AddCurrent()
        {
            var b = new Border { Background = CurrentBrush, Visibility = Visibility.Collapsed };
            _grid.Children.Add(b);
            return b;
        }

        private void AddBorder()
        {
            var border = new Border { BorderThickness = new Thickness(1), BorderBrush = BorderBrush };

            Grid.SetRow(border, 0);
            Grid.SetColumn(border, 0);
            Grid.SetRowSpan(border, 7);
            Grid.SetColumnSpan(border, 7);

            _grid.Children.Add(border);
        }

        /// <summary>
        /// A colspan greater than 1 lets the bottom cell cover columns 1 to 5, including the strips
        /// between them.
        /// </summary>
        private void AddData(int row, int col, bool isTarget = false, int colspan = 1)
        {
            var border = new Border { BorderThickness = new Thickness(1), BorderBrush = BorderBrush };
            var textBlock = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            border.Child = textBlock;

            var s = _isGroup ? "グループ" : "項目";
            if (isTarget)
            {
                border.Background = Brushes.LightYellow;
                textBlock.Text = "設定中";
                textBlock.FontWeight = FontWeights.Bold;
            }
            else
            {
                border.Background = Brushes.White;
                textBlock.Text = s + (++_dataCount);
            }

            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            Grid.SetColumnSpan(border, colspan);
            _grid.Children.Add(border);
        }

        private void AddColumnDefinition(double? width = null)
        {
            // A null width gives a star column, which takes an equal share of the space left after
            // the fixed strips.
            var gridLength = width.HasValue ? new GridLength(width.Value) : new GridLength(1, GridUnitType.Star);
            _grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = gridLength });
        }

        private void AddRowDefinition(double height)
        {
            _grid.RowDefinitions.Add(
                new RowDefinition { Height = new GridLength(height) });
        }

        public void ClearCurrent()
        {
            foreach (var c in _currentBorders)
            {
                c.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses the first hidden highlight, so two calls without ClearCurrent between them mark two
        /// strips at once.
        /// </summary>
        public void Current(int col, int row, int colSpan, int rowSpan)
        {
            var current = _currentBorders.FirstOrDefault(b => b.Visibility == Visibility.Collapsed);
            Grid.SetColumn(current, col);
            Grid.SetRow(current, row);
            Grid.SetColumnSpan(current, colSpan);
            Grid.SetRowSpan(current, rowSpan);
            current.Visibility = Visibility.Visible;
        }
    }
}
