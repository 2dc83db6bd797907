/*
 * Inheritable horizontal label alignment, nullable so it may hold no value.
 */
namespace Main.Card.Item
{
    public interface ILabelAlignmentProperty : IInheritableCardProperty
    {
        ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
    }
}
