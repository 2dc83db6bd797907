/*
 * Combo item list for number fields. Only fields whose actual data type is Number are accepted,
 * and a null value stands for the empty entry. Items are indexed by their double? value in a
 * NullablePrimitiveDictionary, which starts out empty when no item sequence is given.
 */
using DataStructure;
using System.Collections.Generic;
using UtilitiesLib.Collections;

namespace Main.Parts.Filter.ComboItems
{
    public class ComboItemListDouble : ComboItemList<ComboItemDouble, double?>
    {
        protected override double? EmptyValue => null;

        public ComboItemListDouble(ITable table, FieldId fieldId) : base(table, fieldId)
        {
        }

        protected override bool CheckField(IField field)
        {
            return field.GetActualDataType() == DataType.Number;
        }

        protected override IDictionary<double?, ComboItemDouble> GetNullableDictionary(IEnumerable<ComboItemDouble> items)
        {
            return items == null ? new NullablePrimitiveDictionary<double, ComboItemDouble>() : NullablePrimitiveDictionary<double, ComboItemDouble>.Create(items, item => item.Value, true);
        }
    }
}
