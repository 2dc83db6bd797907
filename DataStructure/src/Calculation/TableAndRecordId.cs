/*
 * Pairs a table with a record id; RootBand returns the table's root band, or null when no table is
 * set.
 */
namespace DataStructure.Calculation
{
    public class TableAndRecordId
    {
        public ITable Table { get; set; }
        public RecordId RecordId { get; set; }

        public IBand RootBand
        {
            get
            {
                ITable table = Table;
                return table?.GetRootBand();
            }
        }
    }
}
