/*
 * Wraps a Grid and keeps separate lists of the content definitions it was given, while inserting a
 * margin definition before each one after the first. Content definition i therefore sits at real
 * index 2i and margins at odd indices. SetPosition places elements at 2i, and the gap-line methods
 * read the margin at 2i - 1 to draw a line through its middle. ClearDefinitions resets both the
 * lists and the Grid, so a rebuild starts from a clean state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.Item.Layouter
{
    internal class GroupMarginGrid
    {
        public IList<ColumnDefinition> ColumnDefinitions { get; }
            = new List<ColumnDefinition>();
        public IList<RowDefinition> RowDefinitions { get; }
            = new List<RowDefinition>();

        /// <summary>これが <see cref="GroupArray"/> に広がっている Grid な。</summary>
        private readonly Grid _grid;

        public GroupMarginGrid(Grid grid)
        {
            _grid = grid;
        }

        public void ClearDefinitions()
        {
            // The wrapper lists and the Grid's own collections are cleared together so that the
            // index mapping stays valid.
            ColumnDefinitions.Clear();
            RowDefinitions.Clear();
            _grid.ColumnDefinitions.Clear();
            _grid.RowDefinitions.Clear();
        }

        /// <summary>列定義を追加。マージンを含めて大元の Grid に広げている。</summary>
        public void AddColumnDefinition(ColumnDefinition columnDefinition, CardElementMargin margin)
        {
            // No margin goes in front of the first definition. Its width is margin.Left, or 0 when
            // margin is null. Adding A, B and C gives A at 0, margin at 1, B at 2, margin at 3, C
            // at 4.
            if (_grid.ColumnDefinitions.Count > 0)
            {
                var columnWidth = margin?.Left ?? 0;
                var columnDefinitionMargin = new ColumnDefinition { Width = new GridLength(columnWidth) };
                _grid.ColumnDefinitions.Add(columnDefinitionMargin);
            }
            ColumnDefinitions.Add(columnDefinition);
            _grid.ColumnDefinitions.Add(columnDefinition);
        }

        /// <summary>行定義を追加。マージンを含めて大元の Grid に広げている。</summary>
        public void AddRowDefinition(RowDefinition rowDefinition, CardElementMargin margin)
        {
            if (_grid.RowDefinitions.Count > 0)
            {
                // Same scheme as columns, using margin.Top for the height of the margin row.
                var rowHeight = margin?.Top ?? 0;
                var rowDefinitionMargin = new RowDefinition { Height = new GridLength(rowHeight) };
                _grid.RowDefinitions.Add(rowDefinitionMargin);
            }
            RowDefinitions.Add(rowDefinition);
            _grid.RowDefinitions.Add(rowDefinition);
        }

        public void ClearChildElements()
        {
            _grid.Children.Clear();
        }

        public void AddChildElement(UIElement element)
        {
            _grid.Children.Add(element);
        }

        public static void SetPosition(UIElement element, int index, ArrayOrientation orientation)
        {
            // Skips the margin slots: index 2 in Horizontal goes to column 4, row 0.
            var realIndex = index * 2;
            switch (orientation)
            {
            case ArrayOrientation.Horizontal:
                Grid.SetColumn(element, realIndex);
                Grid.SetRow(element, 0);
                break;
            case ArrayOrientation.Vertical:
                Grid.SetColumn(element, 0);
                Grid.SetRow(element, realIndex);
                break;
            default:
                throw new ArgumentOutOfRangeException();
            }
        }

        public (double X1, double Y1, double X2, double Y2) GetVerticalGapLine(
            int columnIndex, UIElement basePanel)
        {
            // Horizontal の場合には、列方向に整列させる。
            // columnIndex の直前にあるマージン列の ActualWidth/2 が Line 表示箇所。
            var columnIndexInGrid = columnIndex * 2 - 1;
            var columnDefinition = _grid.ColumnDefinitions[columnIndexInGrid];
            var px = columnDefinition.Offset + columnDefinition.ActualWidth / 2;
            var x = _grid.TranslatePoint(new Point(px, 0), basePanel).X;
            var y1 = _grid.TranslatePoint(new Point(0, 0), basePanel).Y;
            var y2 = _grid.TranslatePoint(new Point(0, _grid.ActualHeight), basePanel).Y;
            return (x, y1, x, y2);
        }

        public (double X1, double Y1, double X2, double Y2) GetHorizontalGapLine(
            int rowIndex, UIElement basePanel)
        {
            // 表示の際には行方向に整列させる。
            // rowIndex の直前にあるマージン行の ActualHeight/2 が Line 表示箇所。
            var rowIndexInGrid = rowIndex * 2 - 1;
            var rowDefinition = _grid.RowDefinitions[rowIndexInGrid];
            var py = rowDefinition.Offset + rowDefinition.ActualHeight / 2;
            var y = _grid.TranslatePoint(new Point(0, py), basePanel).Y;
            var x1 = _grid.TranslatePoint(new Point(0, 0), basePanel).X;
            var x2 = _grid.TranslatePoint(new Point(_grid.ActualWidth, 0), basePanel).X;
            return (x1, y, x2, y);
        }


    }
}
