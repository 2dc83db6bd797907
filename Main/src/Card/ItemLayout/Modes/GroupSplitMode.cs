/*
 * Operation mode that draws the layout's partition lines, highlights the one under the mouse and
 * acts on a click. Begin must run before the mouse handlers. It fetches item partition lines
 * (blue) and group partition lines (red) from the layouter, adds them dashed, and adds the shared
 * highlight line. MouseMove and MouseDown both search item lines before group lines. Clicking an
 * item line divides its items into two groups, clicking a group line merges the two groups, and
 * either click ends the mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using CardItemLayouter = Main.Card.Item.Layouter.CardItemLayouter;

namespace Main.Card.ItemLayout.Modes;

/// <summary>
///     レイアウトされたアイテム間にある分割線を表示し、分割方法を指定するためのモードです。
/// </summary>
internal class GroupSplitMode : IOperationMode
{
    /// <summary>
    /// A single reusable highlight element. MouseMove copies the hit line's stroke and endpoints
    /// onto it instead of creating a new line.
    /// </summary>
    private readonly Line _activeLine = new()
    {
        StrokeThickness = 2,
        SnapsToDevicePixels = true,
        Visibility = Visibility.Collapsed,
    };

    private static readonly Brush ItemPartitionBrush = new SolidColorBrush(Colors.DodgerBlue);

    private static readonly Brush GroupPartitionBrush = new SolidColorBrush(Colors.Red);

    private ItemPartitionLine[] _itemPartitionLines;

    private GroupPartitionLine[] _groupPartitionLines;

    public ModeParam ModeParam { get; set; }

    public Cursor Cursor => Cursors.Hand;

    CardItemLayouter Layouter => this.ModeParam.Layouter;

    ItemLayoutWindow ItemLayoutWindow => this.ModeParam.ItemLayoutWindow;

    public void Begin()
    {
        this.DrawPartitionLines();

        this.ModeParam.AddUiElement(this._activeLine);
    }

    public void End()
    {
    }

    private void DrawPartitionLines()
    {
        // Four units of dash followed by two units of gap, measured in multiples of the stroke
        // thickness.
        var dashArray = DoubleCollection.Parse("4 2");

        this._itemPartitionLines = this.Layouter.GetItemPartitionLines(false);
        this.ModeParam.AddLines(this._itemPartitionLines, ItemPartitionBrush, dashArray);

        this._groupPartitionLines = this.Layouter.GetGroupPartitionLines();
        this.ModeParam.AddLines(this._groupPartitionLines, GroupPartitionBrush, dashArray);
    }

    public void MouseMove(Point point)
    {
        var itemPartitionLine = FindPartitionLine(this._itemPartitionLines, point);
        if (itemPartitionLine != null)
        {
            CopyLineProperties(this._activeLine, itemPartitionLine);
            this._activeLine.Visibility = Visibility.Visible;
            return;
        }

        var groupPartitionLine = FindPartitionLine(this._groupPartitionLines, point);
        if (groupPartitionLine != null)
        {
            CopyLineProperties(this._activeLine, groupPartitionLine);
            this._activeLine.Visibility = Visibility.Visible;
            return;
        }

        // Hidden again as soon as the pointer is off every line.
        this._activeLine.Visibility = Visibility.Collapsed;
    }

    private static void CopyLineProperties(Line line, IPartitionLine partitionLine)
    {
        var partitionUiElement = partitionLine.Line;
        line.Stroke = partitionUiElement.Stroke;
        line.X1 = partitionUiElement.X1;
        line.X2 = partitionUiElement.X2;
        line.Y1 = partitionUiElement.Y1;
        line.Y2 = partitionUiElement.Y2;
    }

    /// <summary>
    /// Returns the first line in array order whose hit area contains the point, or default when
    /// none does or the array has not been filled yet. The band is widened by 4 on both sides
    /// across the line but not along it. A horizontal line from (10,50) to (90,50) accepts X from
    /// 10 to just under 90 and Y from 46 to just under 54. The ranges are half-open and assume X1
    /// &lt;= X2 and Y1 &lt;= Y2.
    /// </summary>
    private static T FindPartitionLine<T>(T[] partitionLines, Point point)
        where T : IPartitionLine
    {
        if (partitionLines == null)
        {
            return default;
        }

        // 判定の当たり幅を、線を中心に 4px 広げる。
        const double widenWidth = 4;
        foreach (var partitionLine in partitionLines)
        {
            var line = partitionLine.Line;
            switch (partitionLine.Orientation)
            {
                case Orientation.Horizontal:
                    if (line.X1 <= point.X && point.X < line.X2 && (line.Y1 - widenWidth) <= point.Y && point.Y < (line.Y2 + widenWidth))
                    {
                        return partitionLine;
                    }

                    break;

                case Orientation.Vertical:
                    if ((line.X1 - widenWidth) <= point.X && point.X < (line.X2 + widenWidth) && line.Y1 <= point.Y && point.Y < line.Y2)
                    {
                        return partitionLine;
                    }

                    break;

                // Only horizontal and vertical lines are handled; any other orientation throws.
                default: throw new ArgumentOutOfRangeException();
            }
        }

        return default;
    }

    public bool MouseDown(Point point)
    {
        var itemPartitionLine = FindPartitionLine(this._itemPartitionLines, point);
        if (itemPartitionLine != null)
        {
            // A horizontal line separates items stacked top to bottom, so the new groups are laid
            // out in the perpendicular direction.
            var layoutDirection = itemPartitionLine.Orientation == Orientation.Horizontal ? ArrayOrientation.Vertical : ArrayOrientation.Horizontal;
            var items1 = itemPartitionLine.GetPart1CardItems();
            var items2 = itemPartitionLine.GetPart2CardItems(true);
            this.ItemLayoutWindow.DivideToGroup(items1, items2, layoutDirection);
            this.ModeParam.EndMode();
            return true;
        }

        var groupPartitionLine = FindPartitionLine(this._groupPartitionLines, point);
        if (groupPartitionLine != null)
        {
            // The same perpendicular rule is applied when the two groups on either side of the
            // line are merged.
            var layoutDirection = groupPartitionLine.Orientation == Orientation.Horizontal ? ArrayOrientation.Vertical : ArrayOrientation.Horizontal;
            var cardItemGroup1 = groupPartitionLine.ItemGroup1;
            var cardItemGroup2 = groupPartitionLine.ItemGroup2;
            var items = groupPartitionLine.GetBothCardItems(true);
            this.ItemLayoutWindow.MergeGroups(cardItemGroup1, cardItemGroup2, layoutDirection, items);
            this.ModeParam.EndMode();
            return true;
        }

        // Reports the click as handled even when no line was hit; in that case the mode stays
        // active.
        return true;
    }

    public void MouseUp(Point point)
    {
    }
}
