/*
 * Plain property holders store a grid's sorting as numeric band and field ids with their
 * directions, and CreateSort builds a sort of one band and one field from a database field.
 */
using System.ComponentModel;
using DataStructure;

namespace UiSupporting.DataGrid
{
    public class DataGridSortContent
    {
        public DataGridSortBandContent[] Bands { get; set; }

        public static DataGridSortContent CreateSort(IField field, ListSortDirection direction)
        {
            return new DataGridSortContent
            {
                Bands = new[]
                {
                    new DataGridSortBandContent
                    {
                        // Ids are stored by their numeric Value, so the content holds plain ints;
                        // field.Band must not be null.
                        Band = field.Band.Id.Value,
                        Fields = new[]
                        {
                            new DataGridSortFieldContent
                            {
                                Field = field.Id.Value,
                                Direction=direction
                            }
                        }
                    }
                }
            };
        }
    }

    public class DataGridSortBandContent
    {
        public int Band { get; set; }
        /// <summary>
        /// SetContent re-adds these to the band's SortedFields in this order.
        /// </summary>
        public DataGridSortFieldContent[] Fields { get; set; }
    }

    public class DataGridSortFieldContent
    {
        public int Field { get; set; }
        public ListSortDirection Direction { get; set; }
    }
}
