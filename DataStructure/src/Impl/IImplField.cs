/*
 * Internal field contract combining IField with cell value type and format. It adds
 * calculation-property handling: reading the property, clearing it, setting it from a
 * reference-table dictionary with an optional circular check that is off by default, and recording
 * referenced field ids.
 */
using DataStructure.Calculation;

namespace DataStructure.Impl
{
    interface IImplField : IField, ICellValueType, ICellValueFormat
    {
        // 項目定義をシリアライズしている箇所が27箇所もあってifdefの数は抑制したいので
        // このインターフェースにした
        CalculationProperty CalculationProperty { get; }
        bool CalculationPropertyUpdating { get; set; }
        void ClearCalculationProperty();
        void SetCalculationProperty(RefTableDictionary refTableDictionary, bool circularCheck = false);
        void SetReferencedFieldIds(FieldId[] fieldIds);
    }
}
