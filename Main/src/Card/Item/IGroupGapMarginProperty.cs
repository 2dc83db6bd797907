/*
 * An inheritable card property holding the margin between groups.
 */
namespace Main.Card.Item
{
    public interface IGroupGapMarginProperty : IInheritableCardProperty
    {
        CardElementMargin GroupGapMargin { get; set; }
    }
}
