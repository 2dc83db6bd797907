/*
 * An inheritable card property holding the margin at group edges.
 */
namespace Main.Card.Item
{
    public interface IGroupEdgeMarginProperty : IInheritableCardProperty
    {
        CardElementMargin GroupEdgeMargin { get; set; }
    }
}
