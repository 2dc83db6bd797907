/*
 * How repeated mapping data expands: arrow-named directions, and inserting rows and columns or
 * keeping the layout fixed.
 */
using CommonData;

namespace Main.Output.Mapping
{
    public enum RepeatOrientation
    {
        [Name("→")]
        Horizontal = 1,
        [Name("↓")]
        Vertical = 2
    }

    public enum RepetitionMethod
    {
        [Name("行・列の挿入")]
        InsertRows = 1,
        [Name("レイアウト固定")]
        LayoutFixed = 2
    }
}
