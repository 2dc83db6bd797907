/*
 * Stored form of one aggregate item: a numeric field number, an aggregate type and a display
 * format. GetField turns the number back into a field of the given table through IdCreator.
 * GetValueFormat builds a new cell format each call, and its custom number format is null when
 * none was stored.
 */
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Serialization;
using DataStructure.Util;

namespace Main.Parts.Aggregate
{
    public class AggregateItemContent
    {
        public int Field { get; set; }

        public AggregateType AggregateType { get; set; }

        public DataFormat DataFormat { get; set; }

        public CustomNumberFormatContent CustomNumberFormat { get; set; }

        public IField GetField(ITable table, IdCreator idCreator)
        {
            var fieldId = idCreator.GetFieldId(table, Field);
            return table.GetField(fieldId);
        }

        public ICellValueFormat GetValueFormat()
        {
            return new CellValueFormat
            {
                DataFormat = this.DataFormat,
                CustomNumberFormat = this.CustomNumberFormat?.GetCustomNumberFormat()
            };
        }
    }
}
