/*
 * Saved grid layout shared by table views: field layout, field widths and sort.
 */
using CommonData;
using UiSupporting.DataGrid;

namespace Main.LayoutKeeping
{
    public interface ITableLayoutBaseContent
    {
        DataGridFieldLayoutContent FieldLayout { get; set; }
        DataGridFieldWidthContent FieldWidth { get; set; }

        DataGridSortContent Sort { get; set; }
    }

}
