/*
 * Serializable shapes of the card behavior setting and its per-tab record positions; Tabs starts
 * as an empty array, so a new instance has no tab entries.
 */
using UiSupporting.DataGrid;

namespace Main.Card.LayoutManagement
{
    public class CardBehaviorSettingContent
    {
        public bool WindowWidthAutoAdjust { get; set; }
        public bool WindowHeightAutoAdjust { get; set; }
        public CardTabBehaviorSettingContent[] Tabs { get; set; } = System.Array.Empty<CardTabBehaviorSettingContent>();
    }

    public class CardTabBehaviorSettingContent
    {
        public string Name { get; set; }
        public RecordPosition Position { get; set; }
    }
}
