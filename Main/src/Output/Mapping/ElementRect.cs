/*
 * Holds an element's sheet index, top-left column and row, and its width and height.
 */
using DataStructure;

namespace Main.Output.Mapping
{
    public struct ElementRect
    {
        public int SheetIndex { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
