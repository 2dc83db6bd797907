/*
 * Horizontal alignment choices, each carrying a Japanese display name.
 */
using CommonData;

namespace Main.Card.Item
{
    public enum ItemHorizontalAlignment
    {
        [Name("左寄せ")] Left,
        [Name("中央")] Center,
        [Name("右寄せ")] Right
    }
}
