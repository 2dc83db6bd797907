/*
 * Helpers for root records. The bound check compares the table's record for this id with this
 * instance by reference. Value containment is tested per element for multi-value fields. Duplicate
 * creates an edit copy, then walks every record of the copy's tree, giving unique auto-number
 * fields fresh numbers and recomputing NewRecordEditing auto-input for other fields.
 */
using System;
using System.Linq;

namespace DataStructure {
    public static class RootRecordExtensions {

        public static bool IsBound(this IRootRecord rootRecord) {
            IBand band = rootRecord.Band;
            if( !band.IsBound() ) {
                return false;
            }
            return band.GetTable().GetRecord(rootRecord.Id) == rootRecord;
        }

        /// <summary>
        /// For multi-value fields, a null cell gives false; otherwise each element is compared with
        /// object Equals, so [1, 2] contains a boxed 2. Single-value fields use object.Equals on
        /// the whole cell.
        /// </summary>
        public static bool ContainsValue(this IRootRecord rootRecord, FieldId fieldId, object value) {
            IField field = rootRecord.Band.GetField(fieldId);
            if( field == null ) {
                return false;
            }
            object cellValue = rootRecord.GetCell(fieldId);
            return field.IsMultiValue ? cellValue != null && (cellValue as Array).Cast<object>().Contains(value) :
                Equals(cellValue, value);
        }

        public static IRootRecord Duplicate(this IRootRecord rootRecord) {
            IRootRecord duplicate = rootRecord.Edit();
            duplicate.TraverseChildren( UpdateValuesForDuplicate );
            return duplicate;
        }
        /// <summary>
        /// A unique auto-number field gets a new number only when it already holds a value. Every
        /// other field, including non-unique auto-number fields, gets its NewRecordEditing
        /// auto-input when one is defined.
        /// </summary>
        static void UpdateValuesForDuplicate(this IRecord record) {
            foreach( IField field in record.Band.GetFields() ) {
                if( field.AutoNumber != null && field.IsUniq ) {
                    if( record.GetCell( field.Id ) != null ) {
                        object value = CellValueDefines.GetAutoNumberValue(field);
                        record.SetCell( field.Id, value );
                    }
                }
                else {
                    record.SetCalculationAutoInputValue(field, CalculationAutoInputTiming.NewRecordEditing);
                }
            }
        }

        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyAccessLock(this IRootRecord rootRecord, bool isShared = true) {
            rootRecord.IsBound();
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyStructure(this IRootRecord rootRecord, ITable table) {
        }

    }
}
