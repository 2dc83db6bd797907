/*
 * Kinds of item a card can hold: a field, a blank space or a separator.
 */
namespace Main.Card.Item
{
    public enum CardItemType
    {
        Field,
        Space,
        Separator
    }
}
