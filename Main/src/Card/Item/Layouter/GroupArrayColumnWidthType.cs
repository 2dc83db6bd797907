/*
 * Column width modes for group arrays, numbered from one, so the default value 0 matches no
 * member.
 */
namespace Main.Card.Item.Layouter
{
    public enum GroupArrayColumnWidthType
    {
        Fixed = 1,

        Variable = 2,

        Calculated = 3,
    }
}
