/*
 * Schema-level helpers. They check whether the schema is the one its table currently uses, find
 * the caption field, list all bands and compute a band's depth, and run an action over every field
 * of every band. The calculation-property steps use that field walk to clear, set or clear the
 * resolved part of each field's calculation property. CheckCalculationSetting validates one
 * calculated field and throws SchemaErrorException on the first problem found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UtilitiesLib.Basic;
using DataStructure.Calculation;
using DataStructure.Impl;

namespace DataStructure {
    public static class SchemaExtensions {
        /// <summary>
        /// True only when the table is bound and this exact schema instance is the table's current
        /// schema.
        /// </summary>
        public static bool IsBound(this ISchema schema) {
            ITable table = schema.Table;
            return table.IsBound() && table.Schema == schema;
        }
        public static IField GetCaptionField(this ISchema schema) {
            return schema.GetField( schema.CaptionFieldId );
        }
        public static IDatabase GetDatabase(this ISchema schema) {
            return schema.Table.Db;
        }
        public static IEnumerable<IBand> GetAllBands(this ISchema schema) {
            return schema.GetAllBandIds().Select( schema.GetBand );
        }
        /// <summary>
        /// Counts parent steps up to the root band. For root A, child B and grandchild C: starting
        /// at C, step to B gives layer 1, step to A gives 2, and A's empty ParentId returns 2. A
        /// root band returns 0. A missing band returns the count reached so far.
        /// </summary>
        public static int GetLayer(this ISchema schema, BandId bandId) {
            int layer = 0;
            while( true ) {
                IBand band = schema.GetBand(bandId);
                if( band == null ) {
                    // 見つからない場合はルートの残骸かも
                    return layer;
                }
                bandId = band.ParentId;
                if( bandId.IsEmpty ) {
                    // ルートの場合
                    return layer;
                }
                layer++;
            }
        }
        internal static IImplBand GetImplBand(this ISchema schema, BandId bandId) {
            return schema.GetBand(bandId) as IImplBand;
        }
        /// <summary>
        /// Visits bands in GetAllBandIds order, and within each band its fields in GetFields order.
        /// </summary>
        public static void ProcessFields(this ISchema schema, Action<IField> fieldAction) {
            foreach( IBand band in schema.GetAllBands() ) {
                foreach( IField field in band.GetFields() ) {
                    fieldAction(field);
                }
            }
        }
        public static void ClearCalculationProperty(this ISchema schema) {
            schema.ProcessFields( ClearCalculationProperty );
        }
        private static void ClearCalculationProperty(IField field) {
            field.GetImplField().ClearCalculationProperty();
        }
        /// <summary>
        /// Each field's implementation builds its calculation property from the given
        /// reference-table dictionary.
        /// </summary>
        public static void SetCalculationProperty(this ISchema schema, RefTableDictionary refTableDictionary) {
            schema.ProcessFields( field => field.GetImplField().SetCalculationProperty(refTableDictionary) );
        }
        public static void ClearCalculationPropertyResolved(this ISchema schema) {
            schema.ProcessFields( ClearCalculationPropertyResolved );
        }
        /// <summary>
        /// Fields without a calculation property are skipped.
        /// </summary>
        private static void ClearCalculationPropertyResolved(IField field) {
            CalculationProperty property = field.GetImplField().CalculationProperty;
            property?.ClearResolvedProperty();
        }
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: a field that is not fixed
        /// gives EmptyCalculationFormula, then a formula parse error gives an exception carrying
        /// that item, then a circular reference gives CircularReference. If all pass, it returns
        /// normally.
        /// </summary>
        public static void CheckCalculationSetting(this ISchema schema, IField field) {
            if( !field.IsFixed() ) {
                throw new SchemaErrorException(schema, field, SchemaErrorType.EmptyCalculationFormula);
            }
            ParseErrorItem error = field.GetCalculationFormulaError();
            if( error != null ) {
                throw new SchemaErrorException(schema, field, error);
            }
            if( field.HasCircularReference() ) {
                throw new SchemaErrorException(schema, field, SchemaErrorType.CircularReference);
            }
        }

        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyAccessLock(this ISchema schema, bool isShared = true) {
            schema.IsBound();
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyTable(this ISchema schema, BandId bandId) {
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyAddingBand(this ISchema schema, IBand band) {
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyBand(this ISchema schema, IBand band) {
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        internal static void VerifyStructure(this ISchema schema, ITable table) {
            // 構成の確認
            HashSet<BandId> usedIdSet = new ();

            foreach( BandId rootBandId in schema.GetAllBandIds() ) {
            }
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        private static void TraverseBands(IBand band, HashSet<BandId> usedIdSet, ISchema schema,
                BandId parentBandId) {
            BandId bandId = band.Id;
            usedIdSet.Add(bandId);
            foreach( BandId childBandId in band.ChildIds ) {
                IBand childBand = schema.GetBand(childBandId);
            }
        }



    }
}
