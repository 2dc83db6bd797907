using DataStructure;
using Infragistics.Windows.DataPresenter;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// Reads a grid's layout into a content and applies a content back to a grid.
    /// </summary>
    public static class TableLayoutBaseContentExtensions
    {
        /// <summary>
        /// Fills the sections whose source is given (a null grid, width controller or sort manager
        /// leaves that section as it is) and returns the same content.
        /// </summary>
        public static T GetTableLayoutContent<T>(this T content, DataPresenterBase dataGrid, bool? hasFieldOrder,
            DataGridFieldWidthController fieldWidthController, DataGridSortManager sortManager, IGlobalSetting setting)
            where T : ITableLayoutBaseContent
        {
            if (dataGrid != null)
            {
                content.FieldLayout = DataGridFieldLayoutContent.GetContent(dataGrid.FieldLayouts, hasFieldOrder, setting);
            }
            if (fieldWidthController != null)
            {
                content.FieldWidth = UtilitiesLib.Basic.JsonUtility.SerializingClone(fieldWidthController.GetContent());
            }
            if (sortManager != null)
            {
                content.Sort = sortManager.GetContent();
            }
            return content;
        }

        /// <summary>
        /// Applies the field layout and the sort to the grid. Field widths are handed to the grid
        /// helper when it is created, so they are not applied here.
        /// </summary>
        public static void SetTableLayoutContent(this ITableLayoutBaseContent content, bool explicitInitialize, ITable table,
            DataPresenterBase dataGrid, DataGridSortManager sortManager, IGlobalSetting setting)
        {
            // A missing field layout still resets the grid when explicitInitialize is set.
            (content.FieldLayout ?? new DataGridFieldLayoutContent()).SetContent(dataGrid.FieldLayouts, explicitInitialize, setting);
            sortManager?.SetContent(content.Sort, table, explicitInitialize);
        }
    }
}
