/*
 * Plain serializable data carrier mirroring CardItemGroupProperty, with nested settings held as
 * their own content types so a group's layout can be stored and restored.
 */
namespace Main.Card.Item
{
    public class CardItemGroupPropertyContent
    {
        public GroupPosition Position { get; set; }
        public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
        public CardElementMargin ItemGapMargin { get; set; }
        public CardElementMargin ItemEdgeMargin { get; set; }
        public CardElementMargin GroupGapMargin { get; set; }
        public ItemPlacementType PlacementType { get; set; }
        /// <summary>
        /// Stored as given; it is adjusted only when loaded into CardItemGroupProperty.
        /// </summary>
        public int LogicalColumnCountRequest { get; set; }
        public LabelColumnWidthDataContent LabelColumnWidthData { get; set; }
        public EditorColumnWidthDataContent EditorColumnWidthData { get; set; }
        public GridColumnDefinitionContent[] GridColumnDefinitions { get; set; }
    }
}
