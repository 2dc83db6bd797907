/*
 * Node kinds in the layout tree: DB common, root, group and item.
 */
using CommonData;

namespace Main.Card.ItemLayout
{
    public enum NodeType
    {
        DbCommon,
        Root,
        Group,
        Item
    }
}
