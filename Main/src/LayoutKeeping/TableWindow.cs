/*
 * Windows that show tables, numbered from one.
 */
namespace Main.LayoutKeeping
{
    public enum TableWindow
    {
        Main = 1,
        Card = 2,
        SelectionPopup = 3,
    }
}
