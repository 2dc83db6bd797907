/*
 * Plain serializable mirror of CardItemProperty; values are stored as given and clamped only when
 * loaded, and the row-variable flag is not kept.
 */
using UiSupporting.UserControls;

namespace Main.Card.Item
{
    public class CardItemPropertyContent
    {
        public LocationContent LogicalLocation { get; set; }
        /// <summary>
        /// -1 stands for the whole width, matching ColumnSpanWhole.
        /// </summary>
        public int ColumnSpan { get; set; }
        public int RowSpan { get; set; }
        public int? EditorLineCount { get; set; }
        public ItemPlacementCondition PlacementCondition { get; set; }
        public string LabelName { get; set; }
        public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
        public CardElementMargin ItemGapMargin { get; set; }
    }
}
