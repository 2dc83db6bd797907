/*
 * Holds the placement type and requested logical column count; not inheritable.
 */
namespace Main.Card.Item
{
    public interface IItemPlacementProperty
    {
        ItemPlacementType PlacementType { get; set; }
        int LogicalColumnCountRequest { get; set; }
    }
}
