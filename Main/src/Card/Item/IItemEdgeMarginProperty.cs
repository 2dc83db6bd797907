/*
 * An inheritable card property holding the margin at item edges.
 */
namespace Main.Card.Item
{
    public interface IItemEdgeMarginProperty : IInheritableCardProperty
    {
        CardElementMargin ItemEdgeMargin { get; set; }
    }
}
