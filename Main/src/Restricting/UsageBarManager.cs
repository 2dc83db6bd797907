/*
 * Builds a three-column table in a given WPF Grid, where each row shows a label, a bar and that
 * row's maximum. The constructor sets up the columns once. AddPart then appends a row and places
 * its three elements using the running row counter. It returns a BarPart wrapping the bar's
 * rectangle and centred text, so callers can update the bar later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using UtilitiesLib.Basic;

namespace Main.Restricting;

internal class UsageBarManager
{
    private readonly Grid _grid;
    private int _partCount;

    public UsageBarManager(Grid grid)
    {
        _grid = grid;
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The fixed 250-unit middle column holds the bars, and the two outer columns split the
        // remaining width equally.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(250) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
    }

    public BarPart AddPart(string label, int max)
    {
        _grid.RowDefinitions.Add(new());

        TextBlock textBlock = new() { Text = label, Margin = new(4) };
        textBlock.SetValue(Grid.ColumnProperty, 0);
        textBlock.SetValue(Grid.RowProperty, _partCount);
        _grid.Children.Add(textBlock);

        Grid barGrid = new();

        Rectangle rectangle = new() { Fill = BarBrush };
        barGrid.Children.Add(rectangle);

        TextBlock barTextBlock = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        barGrid.Children.Add(barTextBlock);

        Border border = new() {
            UseLayoutRounding = true, ClipToBounds = true,
            BorderThickness = new(1), BorderBrush = BarBorderBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Child = barGrid
        };
        border.SetValue(Grid.ColumnProperty, 1);
        border.SetValue(Grid.RowProperty, _partCount);
        _grid.Children.Add(border);

        // int.MaxValue stands for no limit, so it is shown as the infinity sign instead of a
        // number.
        string maxString = max == int.MaxValue ? "∞" : max.ToCommaString();
        TextBlock maxTextBlock = new() { Text = maxString, Margin = new(4) };
        maxTextBlock.SetValue(Grid.ColumnProperty, 2);
        maxTextBlock.SetValue(Grid.RowProperty, _partCount);
        _grid.Children.Add(maxTextBlock);

        // Incremented only after all three elements have used it, so they share one row index.
        _partCount++;

        BarPart part = new(rectangle, barTextBlock, max);
        part.SetCount(0, "取得中...");
        return part;
    }

    private static readonly Brush BarBorderBrush = Brushes.DarkOrange;
    private static readonly Brush BarBrush = Brushes.Orange;
}
