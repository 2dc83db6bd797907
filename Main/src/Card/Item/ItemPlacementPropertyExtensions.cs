namespace Main.Card.Item
{
    internal static class ItemPlacementPropertyExtensions
    {
        /// <summary>
        /// True when items flow and the column count is chosen automatically; fixed placement
        /// never has an automatic count.
        /// </summary>
        public static bool IsColumnCountAuto(this IItemPlacementProperty property)
        {
            return property.PlacementType == ItemPlacementType.Flow &&
                   property.LogicalColumnCountRequest == CardCommonProperty.LogicalColumnCountAuto;
        }
    }
}
