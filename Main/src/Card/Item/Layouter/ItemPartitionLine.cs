/*
 * Represents a divider inside a single ItemTable, at a row index for a horizontal line or a column
 * index for a vertical line. It splits the table's items into those before the index and those at
 * or after it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Shapes;
using UtilitiesLib;

namespace Main.Card.Item.Layouter {
  internal class ItemPartitionLine : IPartitionLine {
    private readonly ItemTable _itemTable;
    private readonly int _partitionIndex;

    public Line Line { get; }
    public Orientation Orientation { get; }

    public ItemPartitionLine(double x1, double y1, double x2, double y2, Orientation orientation, ItemTable itemTable, int partitionIndex) {
      Line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
      Orientation = orientation;
      _itemTable = itemTable;
      _partitionIndex = partitionIndex;
    }

    /// <summary>
    /// Only the cell that holds an item is tested, so an item spanning across the index goes with
    /// the side its own cell is on.
    /// </summary>
    public ICardItem[] GetPart1CardItems() {
      List<ICardItem> list = new List<ICardItem>();
      switch (Orientation) {
        case Orientation.Horizontal:
          _itemTable.TraverseCardItem((cardItem, row, col) => {
            VerifyLocation(cardItem, row, col);
            if (row < _partitionIndex) {
              list.Add(cardItem);
            }
          });
          break;
        case Orientation.Vertical:
          _itemTable.TraverseCardItem((cardItem, row, col) => {
            VerifyLocation(cardItem, row, col);
            if (col < _partitionIndex) {
              list.Add(cardItem);
            }
          });
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return list.ToArray();
    }

    /// <summary>
    /// With adjustLocation, each part 2 item is shifted so the divider becomes row or column 0. For
    /// example, with a horizontal divider at 2, an item at row 3, column 1 becomes Location(1, 1).
    /// </summary>
    public ICardItem[] GetPart2CardItems(bool adjustLocation) {
      List<ICardItem> list = new List<ICardItem>();
      switch (Orientation) {
        case Orientation.Horizontal:
          _itemTable.TraverseCardItem((cardItem, row, col) => {
            VerifyLocation(cardItem, row, col);
            if (row >= _partitionIndex) {
              if (adjustLocation) {
                cardItem.LayoutProperty.LogicalLocation = new Location(col, row - _partitionIndex);
              }
              list.Add(cardItem);
            }
          });
          break;
        case Orientation.Vertical:
          _itemTable.TraverseCardItem((cardItem, row, col) => {
            VerifyLocation(cardItem, row, col);
            if (col >= _partitionIndex) {
              if (adjustLocation) {
                cardItem.LayoutProperty.LogicalLocation = new Location(col - _partitionIndex, row);
              }
              list.Add(cardItem);
            }
          });
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return list.ToArray();
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void VerifyLocation(ICardItem cardItem, int row, int col) {
      Location l = cardItem.LayoutProperty.LogicalLocation;
    }
  }
}
