/*
 * Combo item list for short-text fields. Only fields whose actual data type is ShortText are
 * accepted, and a null string is the empty entry. Items are indexed by their value in a
 * NullableDictionary, which starts out empty when no item sequence is given.
 */
using DataStructure;
using System;
using System.Collections.Generic;
using UtilitiesLib.Collections;

namespace Main.Parts.Filter.ComboItems
{
    public class ComboItemListString : ComboItemList<ComboItemString, string>
    {
        protected override string EmptyValue => null;

        public ComboItemListString(ITable table, FieldId fieldId) : base(table, fieldId)
        {
        }

        protected override bool CheckField(IField field)
        {
            return field.GetActualDataType() == DataType.ShortText;
        }

        protected override IDictionary<string, ComboItemString> GetNullableDictionary(IEnumerable<ComboItemString> items)
        {
            return items == null ? new NullableDictionary<string, ComboItemString>() : NullableDictionary<string, ComboItemString>.Create(items, item => item.Value, true);
        }
    }
}
