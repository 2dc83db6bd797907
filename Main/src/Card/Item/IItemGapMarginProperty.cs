/*
 * An inheritable card property holding the margin between items.
 */
namespace Main.Card.Item
{
    public interface IItemGapMarginProperty : IInheritableCardProperty
    {
        CardElementMargin ItemGapMargin { get; set; }
    }
}
