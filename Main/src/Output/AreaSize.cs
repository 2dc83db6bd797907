/*
 * Width/height pair; Add sums another size into this one, field by field.
 */
using DataStructure;
using UtilitiesLib;

namespace Main.Output
{
    public struct AreaSize
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public void Add(AreaSize size)
        {
            Width += size.Width;
            Height += size.Height;
        }
    }
}
