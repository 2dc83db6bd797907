/*
 * Reads a card item's logical grid position and spans in two ways: as configured in its layout
 * property, and as actually occupied in an ItemTable. A missing logical location maps to -1
 * through EmptyColumn and EmptyRow. The Located span methods require the item to have a location
 * and to sit at that cell of the table. They then count the consecutive connected cells that
 * continue its offsets rightward or downward.
 */
using Main.Card.Item.Layouter;
using System;
using System.Windows;
using UtilitiesLib.Collections;

namespace Main.Card.Item
{
    internal static class CardItemExtensions
    {
        /// <summary>
        /// Sentinel that Column returns when the item has no logical location. EmptyRow plays the
        /// same role for Row.
        /// </summary>
        public const int EmptyColumn = -1;
        public const int EmptyRow = -1;

        public static int Column(this ICardItem cardItem)
        {
            return cardItem.LayoutProperty.LogicalLocation?.Column ?? EmptyColumn;
        }

        public static int Row(this ICardItem cardItem)
        {
            return cardItem.LayoutProperty.LogicalLocation?.Row ?? EmptyRow;
        }

        public static int SettingColumnSpan(this ICardItem cardItem)
        {
            return cardItem.LayoutProperty.ColumnSpan;
        }

        public static int SettingRowSpan(this ICardItem cardItem)
        {
            return cardItem.LayoutProperty.RowSpan;
        }

        /// <summary>
        /// Scans right from the item's cell. A following cell belongs to the span while its
        /// OffsetColumn equals its distance from the start and its OffsetRow is 0. Example: an item
        /// at column 2 whose cells 3 and 4 carry offsets (1,0) and (2,0), with cell 5 at (0,0),
        /// gives a span of 5 - 2 = 3.
        /// </summary>
        public static int LocatedColumnSpan(this ICardItem cardItem, ItemTable itemTable)
        {
            Location location = cardItem.LayoutProperty.LogicalLocation;
            if (location == null)
            {
                throw new InvalidOperationException("LogicalLocation 未定");
            }
            ItemInfo info = itemTable.GetInfo(location);
            if (info?.Item != cardItem)
            {
                throw new ArgumentException("itemTable に cardItem が正しく配置されていない");
            }
            // An unconnected cell counts as a span of one without scanning.
            if (!info.IsConnected)
            {
                return 1;
            }
            FlexibleList<ItemInfo> list = itemTable[location.Row];
            for (int column = location.Column + 1; column < list.Count; column++)
            {
                ItemInfo o = list[column];
                if (o.OffsetColumn != column - location.Column || o.OffsetRow != 0)
                {
                    return column - location.Column;
                }
            }
            // Reached when the span runs to the last cell of the row.
            return list.Count - location.Column;
        }

        public static int LocatedRowSpan(this ICardItem cardItem, ItemTable itemTable)
        {
            Location location = cardItem.LayoutProperty.LogicalLocation;
            if (location == null)
            {
                throw new InvalidOperationException("LogicalLocation 未定");
            }
            ItemInfo info = itemTable.GetInfo(location);
            if (info?.Item != cardItem)
            {
                throw new ArgumentException("itemTable に cardItem が正しく配置されていない");
            }
            if (!info.IsConnected)
            {
                return 1;
            }
            // Performs the same scan downward in the item's column. The span ends at the first row
            // whose OffsetRow differs from the row distance or whose OffsetColumn is not 0, or
            // else at the end of the table.
            for (int row = location.Row + 1; row < itemTable.Count; row++)
            {
                ItemInfo o = itemTable.GetInfo(row, location.Column);
                if (o.OffsetColumn != 0 || o.OffsetRow != row - location.Row)
                {
                    return row - location.Row;
                }
            }
            return itemTable.Count - location.Row;
        }

        public static bool IsHeightVariable(this ICardItem cardItem)
        {
            return cardItem.LayoutProperty.IsRowSpanVariable;
        }
    }
}
