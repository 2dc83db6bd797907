/*
 * Describes one header entry of a grid: the owning item group, its orientation, its position and
 * how many headers share the row or column. GetColumnDefinition reads the Index-th column
 * definition from the group's own property, or from the common property when there is no group.
 */
namespace Main.Card.Item.Layouter
{
    /// <summary>Grid のヘッダーに含まれる ColumnDefinition/RowDefinition の情報</summary>
    internal class GridHeaderBlockInfo
    {
        public CardItemGroup CardItemGroup { get; }
        public bool IsHorizontal { get; }
        public int Index { get; }
        /// <summary>同行または同列のヘッダーの個数</summary>
        public int Count { get; }

        public GridHeaderBlockInfo(CardItemGroup cardItemGroup, bool isHorizontal, int index, int count)
        {
            CardItemGroup = cardItemGroup;
            IsHorizontal = isHorizontal;
            Index = index;
            Count = count;
        }

        public GridColumnDefinition GetColumnDefinition(CardCommonProperty commonProperty)
        {
            // A null CardItemGroup falls back to commonProperty's list; the same Index is used for
            // either list.
            return (CardItemGroup?.CardItemGroupProperty.GridColumnDefinitions ?? commonProperty.GridColumnDefinitions)[Index];
        }
    }
}
