/*
 * Holds a card layout's index, display name and memo as plain settable values.
 */
namespace Main.Card.LayoutManagement
{
    public class CardLayoutHeader
    {
        public int LayoutIndex { get; set; }

        public string Name { get; set; }

        public string Memo { get; set; }
    }
}
