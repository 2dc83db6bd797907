using UiSupporting.DataGrid;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// Field layout, widths and sort of a grid, kept for a table. Each section left null is not
    /// restored.
    /// </summary>
    public class TableLayoutBaseContent : ITableLayoutBaseContent
    {
        public DataGridFieldLayoutContent FieldLayout { get; set; }
        public DataGridFieldWidthContent FieldWidth { get; set; }
        public DataGridSortContent Sort { get; set; }
    }
}
