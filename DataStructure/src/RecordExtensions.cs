/*
 * Extension methods over IRecord that navigate from a record to its band, table, database, parent
 * and root, where each level up climbs two Parent links. They read cells as display strings or
 * first elements, and write cells after checking the field's cell type. On write, a single value
 * becomes a one-element array for multi-value fields, and empty strings, arrays or ids become
 * null. New records get initial values with a fixed priority: auto-number first, then calculated
 * auto-input, then the field's initial value. Link and calculation errors are reported per field,
 * and record trees are walked depth-first. Methods marked Conditional("DEBUG") are removed from
 * calls in other builds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UtilitiesLib.Basic;
using DataStructure.Calculation;
using DataStructure.Conversion;
using DataStructure.Impl;

namespace DataStructure {
    public static class RecordExtensions {
        public static ITable GetTable(this IRecord record)
            => record.Band.GetTable();
        public static IDatabase GetDatabase(this IRecord record)
            => record.GetTable().Db;
        /// <summary>
        /// Climbs Parent.Parent until a record has no Parent, then casts it. The result is null
        /// when the topmost record is not an IRootRecord.
        /// </summary>
        public static IRootRecord GetRootRecord(this IRecord record, bool verify = true) {
            while( record.Parent != null ) {
                record = record.Parent.Parent;
            }
            return record as IRootRecord;
        }
        /// <summary>
        /// A root record has no Parent, so this returns null for it.
        /// </summary>
        public static IRecord GetParentRecord(this IRecord record)
            => record.Parent?.Parent;
        internal static IImplRecord GetImplRecord(this IRecord record)
            => record as IImplRecord;
        /// <summary>
        /// Hands the raw cell and its field definition to CellValueFormatter, which builds the
        /// text; onlyFirstElement and the delimiter are passed through unchanged.
        /// </summary>
        public static string GetCellDisplayString(this IRecord record, FieldId fieldId,
                bool onlyFirstElement = false, string multiValueDelimiter = null) {
            object cell = record.GetCell(fieldId);
            IField field = record.Band.GetField(fieldId);
            return CellValueFormatter.ToString(cell, field, onlyFirstElement, multiValueDelimiter);
        }
        public static string[] GetCellDisplayStrings(this IRecord record, FieldId fieldId) {
            object cell = record.GetCell(fieldId);
            IField field = record.Band.GetField(fieldId);
            return CellValueFormatter.ToStrings(cell, field);
        }
        /// <summary>
        /// A deleted table yields an empty string. Otherwise the caption field is read from the
        /// root record, so a child record shows its root's caption, and only the first element of a
        /// multi-value caption is used.
        /// </summary>
        public static string GetCaptionName(this IRecord record) {
            ITable table = record.GetTable();
            if( table.IsDeleted ) {
                return string.Empty;
            }

            FieldId fieldId = table.Schema.CaptionFieldId;
            return record.GetRootRecord().GetCellDisplayString(fieldId, true);
        }
        /// <summary>
        /// For a multi-value field, any cell that is not an array, including null, gives null;
        /// otherwise element 0 is returned. An empty array makes Array.GetValue(0) throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static object GetCellFirstValue(this IRecord record, IField field) {
            object cell = record.GetCell(field.Id);
            if( field.IsMultiValue ) {
                if(cell is not Array array ) {
                    return null;
                }
                return array.GetValue(0);
            }
            return cell;
        }
        /// <summary>
        /// For multi-value fields, element 0 of the array from GetCell is overwritten and the
        /// others are kept, so [a, b] with value c becomes [c, b]. With no array and a null value
        /// nothing is written; with no array and a value, a one-element array of the cell type is
        /// created.
        /// </summary>
        public static void SetCellFirstValue(this IRecord record, IField field, object value) {
            if( field.IsMultiValue ) {
                Array array = record.GetCell(field.Id) as Array;
                if( array == null ) {
                    if( value == null ) {
                        return;
                    }
                    array = Array.CreateInstance(field.GetCellType(), 1);
                }
                array.SetValue(value, 0);
                record.SetCell(field.Id, array);
                return;
            }
            record.SetCell(field.Id, value);
            return;
        }

        /// <summary>
        /// Reads this record's source cell and asks the owning table's link manager for the ids of
        /// records in the link table whose link field matches that value.
        /// </summary>
        public static RecordId[] GetRecordIdsForLink(this IRecord record,
                FieldId sourceFieldId, TableId linkTableId, FieldId linkFieldId, bool sort = false) {
            object sourceValue = record.GetCell( sourceFieldId );
            ITable sourceTable = record.GetTable();

            return sourceTable.GetLinkManager()
                .GetRecordIdsForLink(linkTableId, linkFieldId, sourceValue, sort);
        }

        public static bool AddValueAuto(this IRecord record, FieldId fieldId, object value) {
            IField field = record.Band.GetField(fieldId);
            return record.AddValueAuto(field, value);
        }
        /// <summary>
        /// Returns false for a missing field or a value that is not an instance of the cell type.
        /// Multi-value fields append: a null cell becomes [value], and an array of length n is
        /// copied into a new n+1 array with value at index n, so [1, 2] plus 3 gives [1, 2, 3]. A
        /// null value is refused here. Single-value fields are replaced, with an empty string
        /// stored as null.
        /// </summary>
        public static bool AddValueAuto(this IRecord record, IField field, object value) {
            if( field == null ) {
                return false;
            }
            Type type = field.GetCellType();
            if( value != null ) {
                if (!type.IsInstanceOfType(value)) {
                    return false;
                }
            }

            if( field.IsMultiValue ) {
                if( value == null ) {
                    return false;
                }
                object cell = record.GetCell(field.Id);
                Array cellValue;
                if( cell == null ) {
                    cellValue = Array.CreateInstance(type, 1);
                    cellValue.SetValue(value, 0);
                }
                else {
                    Array beforValue = cell as Array;
                    cellValue = Array.CreateInstance(type, beforValue.Length + 1);
                    Array.Copy(beforValue, cellValue, beforValue.Length);
                    cellValue.SetValue(value, beforValue.Length);
                }
                record.SetCell(field.Id, cellValue);
                return true;
            }
            object cellValue2 = ( string.Empty.Equals(value) ) ? null : value;
            record.SetCell(field.Id, cellValue2);
            return true;
        }
        /// <summary>
        /// Returns false when the band has no such field; otherwise the shared logic writes through
        /// a setter bound to this record and field id.
        /// </summary>
        public static bool SetValueAuto(this IRecord record, FieldId fieldId, object value) {
            IField field = record.Band.GetField(fieldId);
            return field != null &&
                SetValueAutoCommon(field, value, obj => record.SetCell(fieldId, obj));
        }
        /// <summary>
        /// Unlike AddValueAuto, this replaces rather than appends. A non-null value for a
        /// multi-value field becomes a new one-element array. Null clears the cell for both kinds
        /// of field. Empty strings are passed through unchanged. The setter decides where the value
        /// goes.
        /// </summary>
        public static bool SetValueAutoCommon(this IField field, object value, Action<object> setAction) {
            Type type = field.GetCellType();
            if( value != null) {
                if (!type.IsInstanceOfType(value)) {
                    return false;
                }
            }

            if (value == null) {
                setAction(null);
            }
            else {
                if ( field.IsMultiValue ) {
                    Array cell = Array.CreateInstance(type, 1);
                    cell.SetValue(value, 0);
                    setAction(cell);
                }
                else {
                    setAction(value);
                }
            }
            return true;
        }
        /// <summary>
        /// The type check uses GetRealCellType instead of GetCellType. Accepted values are
        /// normalized by GetSafeValue before being stored.
        /// </summary>
        public static bool SetValueSafe(this IRecord record, FieldId fieldId, object value) {
            IField field = record.Band.GetField(fieldId);
            if( field == null ) {
                return false;
            }
            Type type = field.GetRealCellType();
            if( value != null ) {
                if (!type.IsInstanceOfType(value)) {
                    return false;
                }
            }

            record.SetCell(fieldId, GetSafeValue(value));
            return true;
        }
        /// <summary>
        /// Maps "empty" values to null: an empty string, a zero-length array, and a RecordId whose
        /// IsEmpty is true (Value 0). Anything else is returned unchanged.
        /// </summary>
        private static object GetSafeValue(object value) {
            if( string.Empty.Equals(value) ) {
                return null;
            }
            if( value is Array array ) {
                return array.Length == 0 ? null : value;
            }
            if( value is RecordId recordId ) {
                return recordId.IsEmpty ? null : value;
            }
            return value;
        }
        /// <summary>
        /// Handles each field in priority order. An auto-number field always gets a fresh number.
        /// Otherwise, a field with InitialValue auto-input gets its calculated value. Otherwise,
        /// the field's initial value is applied through SetValueAuto. Fields with none of these are
        /// left as they are.
        /// </summary>
        internal static void SetInitialValues(this IRecord record) {
            foreach( IField field in record.Band.GetFields() ) {
                if( field.AutoNumber != null ) {
                    object value = CellValueDefines.GetAutoNumberValue( field );
                    record.SetCell( field.Id, value );
                    continue;
                }
                if( SetCalculationAutoInputValue( record, field, CalculationAutoInputTiming.InitialValue ) ) {
                    continue;
                }
                object initialValue = field.GetInitialOneValue(record);
                if( initialValue != null ) {
                    record.SetValueAuto(field.Id, initialValue);
                }
            }
        }
        /// <summary>
        /// Applies SetCalculationAutoInputValue to every field of the band for the given timing;
        /// fields without that timing are left unchanged.
        /// </summary>
        public static void SetCalculationAutoInputValues(this IRecord record, CalculationAutoInputTiming timing) {
            foreach( IField field in record.Band.GetFields() ) {
                record.SetCalculationAutoInputValue( field, timing );
            }
        }

        /// <summary>
        /// Returns false without writing when the field has no auto-input for this timing.
        /// Otherwise the computed value is normalized and stored, and the method returns true even
        /// when that value is null.
        /// </summary>
        public static bool SetCalculationAutoInputValue(this IRecord record, IField field, CalculationAutoInputTiming timing) {
            if( !field.HasCalculationAutoInputTiming(timing) ) {
                return false;
            }
            object calculatedValue = field.CalculateAutoInputCellValue(record);
            object value = field.NormalizeCellValue( calculatedValue );
            record.SetCell(field.Id, value);
            return true;
        }

        /// <summary>
        /// True when the field is either a link with invalid link info or a calculation that throws
        /// on evaluation.
        /// </summary>
        public static bool HasCellError(this IRecord record, IField field) {
            return record.HasCellLinkError(field) || record.HasCellCalculationError(field);
        }
        /// <summary>
        /// Depends only on the field definition; the record's values play no part.
        /// </summary>
        public static bool HasCellLinkError(this IRecord record, IField field) {
            return field.IsLink() && !field.IsLinkInfoValid();
        }
        /// <summary>
        /// Evaluates the cell through the implementation record and reports true only when a
        /// CalculationRuntimeException is thrown. Any other exception still propagates.
        /// </summary>
        public static bool HasCellCalculationError(this IRecord record, IField field) {
            if( field.DataType == DataType.Calculation) {
                try {
                    record.GetImplRecord().GetCellOrError( field.Id );
                }
                catch( CalculationRuntimeException ) {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Link fields give a fixed message only when their link info is invalid. Calculation
        /// fields give the UserMsg of the evaluation error, or null when evaluation succeeds. Every
        /// other field gives null.
        /// </summary>
        public static string GetCellErrorMessage(this IRecord record, IField field) {
            if( field.IsLink() ) {
                return ( field.IsLinkInfoValid() ) ? null : "リンクの設定が無効です。";
            }
            if( field.DataType == DataType.Calculation ) {
                return record.GetCalculationError(field)?.UserMsg;
            }
            return null;
        }
        /// <summary>
        /// Returns the CalculationRuntimeException thrown by CalculateCell(record, true), or null
        /// when the field is not a calculation or evaluates without error.
        /// </summary>
        public static CalculationException GetCalculationError(this IRecord record, IField field) {
            if(field.DataType != DataType.Calculation) {
                return null;
            }
            try {
                field.GetImplField().CalculateCell(record, true);
            }
            catch( CalculationRuntimeException error ) {
                return error;            }
            return null;
        }

        /// <summary>
        /// Pre-order walk: the action runs on this record before any child record. The return value
        /// counts every record visited, including this one; a root with one child table holding two
        /// leaf records returns 3. Child bands whose table is null are skipped.
        /// </summary>
        public static int TraverseChildren(this IRecord record, Action<IRecord> action) {
            int count = 1;
            action(record);
            foreach( BandId childBandId in record.Band.ChildIds ) {
                IChildTable childTable = record.GetChildTable(childBandId);
                if( childTable != null ) {
                    count += childTable.Sum( childRecord => childRecord.TraverseChildren(action) );
                }
            }
            return count;
        }

        internal static BandId GetBandId(this IRecord record, int bandIndex) {
            return new BandId(bandIndex);
        }
        internal static FieldId GetFieldId(this IRecord record, int fieldIndex) {
            // The field id takes its band part from this record's band and its index from the
            // argument.
            return new FieldId(record.Band.Id, fieldIndex); // 高速化
        }
        /// <summary>
        /// False when the table is not bound or no root record is found.
        /// </summary>
        public static bool IsBound(this IRecord record) {
            ITable table = record.GetTable();
            if( !table.IsBound() ) {
                return false;
            }
            IRootRecord root = record.GetRootRecord(false);
            if( root == null ) {
                return false;
            }
            RecordId recordId = root.Id;
            // Bound only when the table returns this same root instance for the root's id, so an
            // edited copy reads as unbound.
            return ReferenceEquals(root,table.GetRecord(recordId));
        }
        public static bool IsRoot(this IRecord record)
            => record.Parent == null;

        #region [Browse]
        /// <summary>
        /// Removed from calls in non-DEBUG builds. With no database it returns at once; otherwise
        /// it calls IsBound and ignores the result.
        /// </summary>
        [Conditional( "DEBUG" )]
        internal static void VerifyAccessLock(this IRecord record, bool isShared = true) {
            IDatabase db = record.GetDatabase();
            if( db == null ) {
                // 開発中など未対応の場合あり
                return;
            }
            record.IsBound();
        }
        /// <summary>
        /// Reads every field's cell and every child table and band and discards the results, so the
        /// only effect is that failures thrown by those reads surface in DEBUG builds. Calculated
        /// fields are skipped while the database has not finished loading.
        /// </summary>
        [Conditional( "DEBUG" )]
        internal static void VerifyStructure(this IRecord record, IBand band) {
            ISchema schema = band.Schema;
            bool isLoadCompleted = schema.GetDatabase().IsLoadCompleted();
            foreach( FieldId fieldId in band.FieldIds ) {
                // ロード中は計算式は確認しない。
                if(isLoadCompleted || !band.GetField(fieldId).IsCalculated()) {
                    record.GetCell(fieldId);
                }
            }

            foreach( BandId childBandId in band.ChildIds ) {
                record.GetChildTable(childBandId);
                schema.GetBand(childBandId);
            }
        }
        [Conditional( "DEBUG" )]
        public static void VerifyContentRecord(this IRootRecord record, IRootRecord contentRecord) {
        }
        #endregion
    }
}
