/*
 * Holds saved grid layout settings; a null Zoom or RecordsPerPage means no value was stored.
 */
using System.Collections.Generic;

namespace UiSupporting.DataGrid
{
    public class TableDataGridLayoutContent
    {
        [System.Obsolete]
        public Dictionary<int, double> FieldLengthDic { get; set; }
        public int? Zoom { get; set; }
        public int? RecordsPerPage { get; set; }
    }
}
