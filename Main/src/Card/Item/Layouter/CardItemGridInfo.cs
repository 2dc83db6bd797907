/*
 * Maps a card item's logical grid columns and rows to header positions in a base panel's
 * coordinate space. Column, Row and the span properties read from the card item, with spans
 * measured against the item table. The header methods turn each logical definition from MarginGrid
 * into one HeaderPosition. The offset comes from translating the first cell's start point from the
 * content grid to the base panel. The length runs from that start to the far edge of the last
 * cell. Both depend on TranslatePoint and actual sizes, so the results are only meaningful after
 * the grids have been laid out.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// カードアイテムが配置されているグリッド内情報を表します。
	/// </summary>
	internal class CardItemGridInfo
	{
        private readonly ICardItem _cardItem;
        private readonly Grid _contentGrid;
        private readonly ItemTable _itemTable;
        private readonly UIElement _basePanel;

        /// <summary>
        /// Without a card item, Column and Row report -1 and both spans report 0.
        /// </summary>
        public int Column => _cardItem?.Column() ?? -1;
        public int Row => _cardItem?.Row() ?? -1;
        /// <summary>
        /// Spans come from the item's located span in the item table, not from a stored value.
        /// </summary>
        public int ColumnSpan => _cardItem?.LocatedColumnSpan(_itemTable) ?? 0;
        public int RowSpan => _cardItem?.LocatedRowSpan(_itemTable) ?? 0;

        public CardItemGroup CardItemGroup { get; }

        public CardItemGridInfo(ICardItem cardItem, Grid contentGrid, ItemTable itemTable, CardItemGroup cardItemGroup, UIElement basePanel)
        {
            _cardItem = cardItem;
            _contentGrid = contentGrid;
            _itemTable = itemTable;
            _basePanel = basePanel;
            CardItemGroup = cardItemGroup;
        }

        /// <summary>
        /// 本カードアイテムのグリッド上のポジションを取得します。
        /// </summary>
        /// <returns>本カードアイテムのグリッド上のポジション</returns>
        public HeaderPosition[] GetHorizontalHeaderPositions()
        {
            // Returns one HeaderPosition per logical column, in the order MarginGrid returns them.
            return MarginGrid.GetLogicalColumnDefinitions(_contentGrid).Select(ConvertToBaseXPosition).ToArray();
        }

        private HeaderPosition ConvertToBaseXPosition(LogicalColumnDefinition definition)
        {
            // Only the X of the translated point is kept, so the Y passed in has no effect on the
            // result.
            double offset = _contentGrid.TranslatePoint(new Point(definition.Start.Offset, 0), _basePanel).X;

            return new HeaderPosition
            {
                Offset = offset,
                Length = definition.End.Offset - definition.Start.Offset + definition.End.ActualWidth,
            };
        }

        public HeaderPosition[] GetVerticalHeaderPositions()
        {
            // This is the row counterpart of GetHorizontalHeaderPositions, with one entry per
            // logical row.
            return MarginGrid.GetLogicalRowDefinitions(_contentGrid).Select(ConvertToBaseYPosition).ToArray();
        }

        private HeaderPosition ConvertToBaseYPosition(LogicalRowDefinition definition)
        {
            double offset = _contentGrid.TranslatePoint(new Point(0, definition.Start.Offset), _basePanel).Y;

            return new HeaderPosition
            {
                Offset = offset,
                Length = definition.End.Offset - definition.Start.Offset + definition.End.ActualHeight,
            };
        }
    }
}
