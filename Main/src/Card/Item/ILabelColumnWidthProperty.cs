/*
 * An inheritable card property carrying the label column width setting.
 */
namespace Main.Card.Item
{
    public interface ILabelColumnWidthProperty : IInheritableCardProperty
    {
        LabelColumnWidthData LabelColumnWidthData { get; set; }
    }
}
