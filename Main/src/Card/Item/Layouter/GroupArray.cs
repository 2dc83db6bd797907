/*
 * Lays out a tree of item groups in a WPF Grid. Each GroupArray arranges its slots in one row
 * (horizontal) or one column (vertical), and each nested array gets a nested child Grid.
 * CalculateMargin merges the children's gap margins bottom-up. SetGridChildren then builds the
 * definitions and places the elements, using those margins, so CalculateMargin has to run first.
 * SetAndGetColumnWidth then writes column widths from the leaves upward. SetGridChildren creates
 * the _marginGrid that the width, clearing, partition-line and dump methods all read.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using UtilitiesLib;
using UtilitiesLib.Collections;

namespace Main.Card.Item.Layouter {
  internal class GroupArray {

    /// <summary>
    /// Slots in layout order; slot i ends up at position i along the array's orientation.
    /// </summary>
    public FlexibleList<ArrayOrItemGroup> ItemList { get; } = new FlexibleList<ArrayOrItemGroup>(null);

    /// <summary>
    /// Wrapper around the grid given to the latest SetGridChildren call; null until that call.
    /// </summary>
    private GroupMarginGrid _marginGrid;

    /// <summary>
    /// Outer margin of the whole array as merged by CalculateMargin; null until it runs.
    /// </summary>
    private CardElementMargin _margin;

    public GroupArray(ArrayOrientation orientation) {
      Orientation = orientation;
    }

    public ArrayOrientation Orientation { get; }

    [System.Diagnostics.Conditional("DEBUG")]
    public void Verify() {
      foreach (ArrayOrItemGroup child in ItemList) {
      }
    }

    /// <summary>
    /// レイアウトに必要な要素を grid にセットする。
    /// </summary>
    public void SetGridChildren([NotNull]Grid grid) {
      // A new wrapper is made on every call and its definitions are cleared before the rebuild.
      _marginGrid = new GroupMarginGrid(grid);

      _marginGrid.ClearDefinitions();

      // A vertical array shares one column among all its rows. That column is added first with a
      // null margin, and AddDefinition later registers each row's element with its column data.
      if (Orientation == ArrayOrientation.Vertical) {
        ColumnDefinition columnDefiniiton = new ColumnDefinition();
        BindColumnData(columnDefiniiton);
        _marginGrid.AddColumnDefinition(columnDefiniiton, null);
      }

      for (int index = 0; index < ItemList.Count; index++) {
        ArrayOrItemGroup arrayOrItemGroup = ItemList[index];
        GroupArray groupArray = arrayOrItemGroup.Array;
        CardItemGroup itemGroup = arrayOrItemGroup.ItemGroup;

        FrameworkElement element;
        if (groupArray != null) {
          Grid childGrid = new Grid();
          // A nested array becomes a child Grid at this index, which the recursive call then
          // fills.
          GroupMarginGrid.SetPosition(childGrid, index, Orientation);
          _marginGrid.AddChildElement(childGrid);

          groupArray.SetGridChildren(childGrid);

          element = childGrid;
        } else if (itemGroup != null) {
          GroupMarginGrid.SetPosition(itemGroup.Element, index, Orientation);
          _marginGrid.AddChildElement(itemGroup.Element);

          // The item group lays out its own cards inside ContentGrid, and the returned thickness
          // becomes that grid's margin.
          Thickness margin = CardItemLayouter.SetGridChildren(itemGroup.ContentGrid, itemGroup.Children, itemGroup.CardItemManager, itemGroup);
          itemGroup.ContentGrid.Margin = margin;
          element = itemGroup.Element;
        } else {
          // Every slot must carry an array or an item group.
          throw new InvalidOperationException("array も itemGroup もない。");
        }

        // The margin comes from the last CalculateMargin, where edges shared with neighbours were
        // already made equal.
        CardElementMargin margin1 = arrayOrItemGroup.GetMargin();
        AddDefinition(_marginGrid, element, margin1);
      }
    }

    /// <summary>
    /// 要素用の Column または Row を追加する。
    /// </summary>
    private void AddDefinition(GroupMarginGrid marginGrid, FrameworkElement element, CardElementMargin margin) {
      // Horizontal arrays add a new column per slot, each with its own bound column data. Vertical
      // arrays add the element to the shared first column's data and add one row per slot.
      switch (Orientation) {
        case ArrayOrientation.Horizontal:
          var columnDefinition = new ColumnDefinition();
          BindColumnData(columnDefinition).AddElement(element);
          marginGrid.AddColumnDefinition(columnDefinition, margin);
          break;
        case ArrayOrientation.Vertical:
          GroupArrayColumnData.Get(marginGrid.ColumnDefinitions).AddElement(element);
          marginGrid.AddRowDefinition(new RowDefinition(), margin);
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Binds MinWidth to RequiredWidth and MaxWidth to SufficientWidth one-way, so the column is
    /// kept between those widths as they change. The bindings name only a path, so they resolve
    /// through the column's DataContext.
    /// </summary>
    private static GroupArrayColumnData BindColumnData(ColumnDefinition columnDefinition) {
      GroupArrayColumnData groupArrayColumnData = new GroupArrayColumnData(columnDefinition);

      Binding minBinding = new Binding(nameof(GroupArrayColumnData.RequiredWidth)) { Mode = BindingMode.OneWay };
      columnDefinition.SetBinding(ColumnDefinition.MinWidthProperty, minBinding);

      Binding maxBinding = new Binding(nameof(GroupArrayColumnData.SufficientWidth)) { Mode = BindingMode.OneWay };
      columnDefinition.SetBinding(ColumnDefinition.MaxWidthProperty, maxBinding);
      return groupArrayColumnData;
    }

    /// <summary>
    /// This method returns the width of this group array.<br />
    /// この GroupArray の幅を返す。
    /// </summary>
    public GroupArrayColumnWidth SetAndGetColumnWidth(int layer) {
      // Works depth first: each child's width is known before this array's width. A horizontal
      // array sets the column at each child's index to that child's width and sums the widths. A
      // vertical array takes the largest width and applies it to its single shared column. It
      // depends on ColumnDefinitions[index] being the column that AddDefinition added for slot
      // index. The layer argument is only passed down.
      var widths = new System.Collections.Generic.List<GroupArrayColumnWidth>();

      for (int index = 0; index < ItemList.Count; index++) {
        ArrayOrItemGroup child = ItemList[index];

        GroupArrayColumnWidth childWidth;
        GroupArray childArray = child.Array;
        if (childArray != null) {
          childWidth = childArray.SetAndGetColumnWidth(layer + 1);
        } else {
          // Slots without an array are read as item groups here.
          childWidth = child.ItemGroup.GetGroupArrayColumnWidth();
        }

        if (Orientation == ArrayOrientation.Horizontal) {
          _marginGrid.ColumnDefinitions[index].Width = childWidth.GetGridLength();
        }

        widths.Add(childWidth);
      }

      GroupArrayColumnWidth thisWidth = GetThisWidth(widths);

      if (Orientation == ArrayOrientation.Vertical) {
        _marginGrid.ColumnDefinitions[0].Width = thisWidth.GetGridLength();
      }

      return thisWidth;
    }

    private GroupArrayColumnWidth GetThisWidth(System.Collections.Generic.IEnumerable<GroupArrayColumnWidth> widths) {
      if (Orientation == ArrayOrientation.Horizontal) {
        // Widths add up side by side; stacked children need only the widest.
        return GroupArrayColumnWidth.GetSum(widths);
      }
      return GroupArrayColumnWidth.GetMax(widths);
    }

    /// <summary>
    /// レイアウトに必要な要素をクリアする。
    /// </summary>
    public void ClearGridChildren() {
      // Clears depth first: nested arrays clear their own grids and item groups empty their
      // ContentGrid. Only then are this grid's own child elements removed.
      foreach (ArrayOrItemGroup arrayOrItemGroup in ItemList) {
        GroupArray groupArray = arrayOrItemGroup.Array;
        CardItemGroup itemGroup = arrayOrItemGroup.ItemGroup;

        if (groupArray != null) {
          groupArray.ClearGridChildren();
        } else if (itemGroup != null) {
          itemGroup.ContentGrid.Children.Clear();
        }
      }

      _marginGrid.ClearChildElements();
    }

    /// <summary>
    /// Recurses into nested arrays first, then adds a divider for each pair of adjacent slots that
    /// are both item groups. Coordinates are taken relative to basePanel.
    /// </summary>
    public void GetGroupPartitionLines(System.Collections.Generic.List<GroupPartitionLine> list, System.Windows.UIElement basePanel) {
      foreach (ArrayOrItemGroup item in ItemList) {
        item.Array?.GetGroupPartitionLines(list, basePanel);
      }

      // With fewer than two slots there is no gap to divide.
      if (ItemList.Count < 2) {
        return;
      }

      // The line runs across the array's direction: rows stacked vertically are split by
      // horizontal lines, and columns side by side by vertical lines.
      System.Windows.Controls.Orientation orientation = Orientation == ArrayOrientation.Vertical
        ? System.Windows.Controls.Orientation.Horizontal
        : System.Windows.Controls.Orientation.Vertical;

      ArrayOrItemGroup before = ItemList[0];
      for (int index = 1; index < ItemList.Count; index++) {
        ArrayOrItemGroup current = ItemList[index];

        // A pair with an array on either side gets no line at this level. For slots [group A,
        // array B, group C], neither (A,B) nor (B,C) yields a line.
        if (before.ItemGroupInfo != null && current.ItemGroupInfo != null) {
          double x1, x2, y1, y2;
          switch (Orientation) {
            case ArrayOrientation.Horizontal:
              (x1, y1, x2, y2) = _marginGrid.GetVerticalGapLine(index, basePanel);
              break;
            case ArrayOrientation.Vertical:
              (x1, y1, x2, y2) = _marginGrid.GetHorizontalGapLine(index, basePanel);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }

          GroupPartitionLine groupPartitionLine = new GroupPartitionLine(x1, y1, x2, y2, orientation, before.ItemGroupInfo, current.ItemGroupInfo);
          list.Add(groupPartitionLine);
        }

        before = current;
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal void DumpGridColumns(int layer) {
      // Debug-only helper; calls to it vanish when DEBUG is not defined.
      var columnDefinitions = _marginGrid.ColumnDefinitions;
      if (Orientation == ArrayOrientation.Horizontal) {
        for (int index = 0, count = columnDefinitions.Count; index < count; index++) {
          ColumnDefinition definition = columnDefinitions[index];
          int index1 = index;

          if (index1 < ItemList.Count) {
            DumpColumnDefinition(definition, index1, layer);
            ItemList[index1].Array?.DumpGridColumns(layer + 1);
          }
        }
        return;
      }

      if (columnDefinitions.Count > 0) {
        ColumnDefinition definition = columnDefinitions[0];
        string indent = GetIndent(layer);
        for (int index = 0; index < ItemList.Count; index++) {
          DumpColumnDefinition(definition, index, layer);
        }
      }
    }

    public CardElementMargin GetMargin() {
      return _margin;
    }

    /// <summary>
    /// Children compute their margins first. Along the array's direction, the outer edges come from
    /// the first and last child. Across it, each edge is the largest value among all children.
    /// Edges that touch between neighbours are raised to the larger of the two, so both sides of a
    /// gap hold the same value. For example, Right=4 followed by Left=10 leaves both at 10. This
    /// edits the children's own margin objects in place.
    /// </summary>
    public void CalculateMargin() {
      CardElementMargin margin = new CardElementMargin();

      foreach (ArrayOrItemGroup arrayOrItemGroup in ItemList) {
        arrayOrItemGroup.CalculateMargin();
      }

      if (ItemList.Count > 0) {
        if (Orientation == ArrayOrientation.Horizontal) {
          // The equalising loop never changes the first child's Left or the last child's Right, so
          // reading them before it gives the final values.
          margin.Left = ItemList.First().GetMargin().Left;
          margin.Right = ItemList.Last().GetMargin().Right;

          CardElementMargin prev = null;
          foreach (ArrayOrItemGroup itemGroup in ItemList) {
            CardElementMargin current = itemGroup.GetMargin();
            if (margin.Top < current.Top) {
              margin.Top = current.Top;
            }
            if (margin.Bottom < current.Bottom) {
              margin.Bottom = current.Bottom;
            }

            if (prev != null) {
              if (prev.Right < current.Left) {
                prev.Right = current.Left;
              }
              else if (prev.Right > current.Left) {
                current.Left = prev.Right;
              }
            }

            prev = current;
          }
        } else {
          // Vertical case: the same steps as above, with top and bottom along the array and left
          // and right across it.
          margin.Top = ItemList.First().GetMargin().Top;
          margin.Bottom = ItemList.Last().GetMargin().Bottom;

          CardElementMargin prev = null;
          foreach (ArrayOrItemGroup itemGroup in ItemList) {
            CardElementMargin current = itemGroup.GetMargin();
            if (margin.Left < current.Left) {
              margin.Left = current.Left;
            }
            if (margin.Right < current.Right) {
              margin.Right = current.Right;
            }

            if (prev != null) {
              if (prev.Bottom < current.Top) {
                prev.Bottom = current.Top;
              }
              else if (prev.Bottom > current.Top) {
                current.Top = prev.Bottom;
              }
            }

            prev = current;
          }
        }
      }

      _margin = margin;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private void DumpColumnDefinition(ColumnDefinition definition, int index, int layer, bool dumpMinMax = false) {
      string indent = GetIndent(layer);
      if (Orientation == ArrayOrientation.Horizontal) {
        _ = $"H[{index}]";
      }

      if (dumpMinMax && definition.MinWidth > 0) {
        _ = $", Min={definition.MinWidth}";
      }

      if (dumpMinMax && definition.MaxWidth < double.MaxValue) {
        _ = $", Max={definition.MaxWidth}";
      }
    }

    /// <summary>
    /// Two spaces per layer; layer 2 gives four spaces.
    /// </summary>
    private static string GetIndent(int layer) {
      return string.Join("", Enumerable.Repeat("  ", layer));
    }
  }
}
