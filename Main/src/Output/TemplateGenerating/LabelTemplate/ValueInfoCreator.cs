/*
 * Chooses how a label item's value is mapped: as a plain field value when the item resolves to one
 * field of the creator's band, otherwise as a custom value with a new key number. Key numbers
 * continue from the one passed in, so starting at 5 the first custom value gets 6.
 */
using DataStructure;
using Main.Output.CustomItem;
using Main.Output.Mapping;
using System.Collections.Generic;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    internal class ValueInfoCreator
    {
        readonly IBand _band;
        long _lastCustomKeyNo;

        public bool IsUniqueFieldValue { get; set; }

        readonly HashSet<IField> _fieldSet = new HashSet<IField>();

        public ValueInfoCreator(IBand band, long lastCustomKeyNo)
        {
            _band = band;
            _lastCustomKeyNo = lastCustomKeyNo;
        }

        public MappingValueInfo Create(CustomItemInfo customItemInfo)
        {
            IField field = customItemInfo.GetSingleField();
            if (field != null && CanUseFieldValue(field) && field.Band == _band)
                return new MappingFieldValueInfo() { Field = field };

            return MappingCustomValueInfo.Create(customItemInfo, ++_lastCustomKeyNo, null);
        }

        bool CanUseFieldValue(IField field)
        {
            // With IsUniqueFieldValue on, a field is used directly only once; later items using it
            // become custom values.
            if (IsUniqueFieldValue && !_fieldSet.Add(field))
                return false;
            return true;
        }
    }
}
