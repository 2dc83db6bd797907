/*
 * Pairs a layout index with its database default property content and card property layout.
 */
namespace Main.Card.LayoutManagement
{
    class CardPropertyLayoutSharedContent
    {
        public int LayoutIndex { get; set; }
        public Main.Card.Item.DbDefaultPropertyContent DbDefault { get; set; }

        public CardPropertyLayoutContent CardPropertyLayout { get; set; }
    }
}
