/*
 * Represents a divider between two adjacent item groups. It keeps a WPF Line with the divider's
 * coordinates and the info of the groups on both sides. GetBothCardItems lists the cards of both
 * groups as if they were merged into one table. It can also rewrite the second group's logical
 * locations so they follow on from the first group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Shapes;
using UtilitiesLib;
using UtilitiesLib.Collections;

namespace Main.Card.Item.Layouter {
  internal class GroupPartitionLine : IPartitionLine {
    private readonly ItemGroupInfo _groupInfo1;
    private readonly ItemGroupInfo _groupInfo2;

    public Line Line { get; }
    public Orientation Orientation { get; }

    public CardItemGroup ItemGroup1 {
      get { return _groupInfo1.ItemGroup; }
    }
    public CardItemGroup ItemGroup2 {
      get { return _groupInfo2.ItemGroup; }
    }

    public GroupPartitionLine(double x1, double y1, double x2, double y2, Orientation orientation, ItemGroupInfo groupInfo1, ItemGroupInfo groupInfo2) {
      Line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
      Orientation = orientation;
      _groupInfo1 = groupInfo1;
      _groupInfo2 = groupInfo2;
    }

    /// <summary>
    /// An iterator, so nothing runs and no location is rewritten until the result is enumerated.
    /// Group 1's items keep their locations. Under a horizontal line, group 2 is placed below group
    /// 1: its row r becomes row Count1 + r. For example, with 3 rows in group 1, group 2's row 0,
    /// column 1 becomes Location(1, 3).
    /// </summary>
    public IEnumerable<ICardItem> GetBothCardItems(bool adjustLocation) {
      ItemTable itemTable1 = _groupInfo1.ItemTable;
      ItemTable itemTable2 = _groupInfo2.ItemTable;

      switch (Orientation) {
        case Orientation.Horizontal: {
          for (int row = 0; row < itemTable1.Count; row++) {
            FlexibleList<ItemInfo> list = itemTable1[row];
            for (int col = 0; col < list.Count; col++) {
              ItemInfo info = list[col];
              if (info.Item != null) {
                VerifyLocation(info.Item, row, col);
                yield return info.Item;
              }
            }
          }

          int startRow = itemTable1.Count;
          for (int row = 0; row < itemTable2.Count; row++) {
            FlexibleList<ItemInfo> list = itemTable2[row];
            for (int col = 0; col < list.Count; col++) {
              ItemInfo info = list[col];
              if (info.Item != null) {
                if (adjustLocation) {
                  VerifyLocation(info.Item, row, col);
                  info.Item.LayoutProperty.LogicalLocation = new Location(col, startRow + row);
                }
                yield return info.Item;
              }
            }
          }
        }
          break;
        // Under a vertical line, group 2 is placed to the right. startRow holds the column shift,
        // which is the widest row of group 1. Rows are interleaved: each row yields group 1's
        // items, then group 2's. For example, if group 1's widest row has 2 cells, group 2's row
        // 1, column 0 becomes Location(2, 1).
        case Orientation.Vertical: {
          int startRow = itemTable1.GetMaxColumnCount();

          int count = Math.Max(itemTable1.Count, itemTable2.Count);
          for (int row = 0; row < count; row++) {
            if (row < itemTable1.Count) {
              FlexibleList<ItemInfo> list = itemTable1[row];
              for (int col = 0; col < list.Count; col++) {
                ItemInfo info = list[col];
                if (info.Item != null) {
                  VerifyLocation(info.Item, row, col);
                  yield return info.Item;
                }
              }
            }

            if (row < itemTable2.Count) {
              FlexibleList<ItemInfo> list = itemTable2[row];
              for (int col = 0; col < list.Count; col++) {
                ItemInfo info = list[col];
                if (info.Item != null) {
                  if (adjustLocation) {
                    VerifyLocation(info.Item, row, col);
                    info.Item.LayoutProperty.LogicalLocation = new Location(startRow + col, row);
                  }
                  yield return info.Item;
                }
              }
            }
          }
        }
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void VerifyLocation(ICardItem cardItem, int row, int col) {
      Location l = cardItem.LayoutProperty.LogicalLocation;
    }
  }
}
