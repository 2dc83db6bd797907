/*
 * Holds the label name text of an item, readable and settable.
 */
namespace Main.Card.Item
{
    public interface ILabelNameProperty
    {
        string LabelName { get; set; }
    }
}
