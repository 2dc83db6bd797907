/*
 * Supplies a title string for zoom display.
 */
namespace Main.LayoutKeeping
{
    public interface IZoomProperty
    {
        string GetZoomTitle();
    }
}
