/*
 * Holds the item contents that AggregatePane.GetContent builds and SetContent reads back.
 */
namespace Main.Parts.Aggregate
{
    public class AggregateContent
    {
        public AggregateItemContent[] Items { get; set; }
    }
}
