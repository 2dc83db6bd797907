/*
 * Extension helpers on IBand walk a band's schema to reach its table and database and to find
 * parents, children and fields by id or name. FixReference builds a reverse map inside one band:
 * each field that copies its value from a source field is recorded against that source. Each
 * source field is then told which fields refer to it. The Verify methods carry
 * Conditional("DEBUG"), so calls to them are compiled only into DEBUG builds.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DataStructure
{
    public static class BandExtensions
    {
        /// <summary>
        /// A band counts as bound only when it has a schema, that schema is bound, and the band's
        /// own id is not empty.
        /// </summary>
        public static bool IsBound(this IBand band)
        {
            var schema = band.Schema;
            return schema != null && schema.IsBound() && !band.Id.IsEmpty;
        }

        /// <summary>
        /// A missing schema yields null instead of an exception, and GetDatabase carries that null
        /// through to its own result.
        /// </summary>
        public static ITable GetTable(this IBand band)
        {
            var schema = band.Schema;
            return schema == null ? null : schema.Table;
        }
        public static IDatabase GetDatabase(this IBand band)
        {
            var table = band.GetTable();
            return table == null ? null : table.Db;
        }

        /// <summary>
        /// This compares ids, not references. Schema is dereferenced directly, so a band without a
        /// schema throws NullReferenceException here.
        /// </summary>
        public static bool IsRootBand(this IBand band)
        {
            return band.Id == band.Schema.RootBand.Id;
        }

        public static IBand GetParentBand(this IBand band)
        {
            return band.Schema.GetBand(band.ParentId);
        }

        /// <summary>
        /// The band is returned only when it exists and its parent is this band. A band that exists
        /// elsewhere in the schema yields null.
        /// </summary>
        public static IBand GetChild(this IBand band, BandId childBandId)
        {
            var child = band.Schema.GetBand(childBandId);
            return child != null && child.ParentId == band.Id ? child : null;
        }

        /// <summary>
        /// Returns the first child whose name matches exactly, using an ordinal, case-sensitive
        /// comparison, or null if none matches.
        /// </summary>
        public static IBand FindChild(this IBand band, string name)
        {
            foreach (var child in band.GetChildren())
            {
                if (child.Name == name)
                {
                    return child;
                }
            }
            return null;
        }

        // Impl です
        internal static Impl.IImplField GetImplField(this IBand band, FieldId id)
        {
            return band.GetField(id) as Impl.IImplField;
        }

        /// <summary>
        /// The fields are produced lazily in FieldIds order, and each enumeration calls GetField
        /// again for every id.
        /// </summary>
        public static IEnumerable<IField> GetFields(this IBand band)
        {
            foreach (var id in band.FieldIds)
            {
                yield return band.GetField(id);
            }
        }

        public static IField FindField(this IBand band, string name)
        {
            foreach (var field in band.GetFields())
            {
                if (field.Name == name)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Works in two passes. The first maps each source field id to the fields that copy from
        /// it, in FieldIds order. The second hands each implementation field its list. For example,
        /// with fields A, B and C where B and C auto-link from A, the map is {A: [B, C]}. A then
        /// receives [B, C], while B and C receive null. A null band does nothing.
        /// </summary>
        internal static void FixReference(this IBand band)
        {
            if (band == null)
            {
                return;
            }

            // 参照したフィールド ID は、参照されているフィールドに通知します。
            var refIdsDic = new Dictionary<FieldId, List<FieldId>>();
            foreach (var curFieldId in band.FieldIds)
            {
                var curField = band.GetField(curFieldId);
                var sourceFieldId = GetSourceFieldId(curField);
                // Fields without an auto-copied source add nothing to the map.
                if (sourceFieldId.IsEmpty)
                {
                    continue;
                }

                List<FieldId> referIds;
                if (!refIdsDic.TryGetValue(sourceFieldId, out referIds))
                {
                    // A referrer list is created only when the first field refers to that source.
                    refIdsDic[sourceFieldId] = referIds = new List<FieldId>();
                }
                referIds.Add(curFieldId);
            }

            foreach (var fieldId in band.FieldIds)
            {
                var implField = band.GetImplField(fieldId);
                // Fields that do not implement IImplField cannot store the list, so they are
                // skipped.
                if (implField == null)
                {
                    continue;
                }

                List<FieldId> referIds;
                refIdsDic.TryGetValue(fieldId, out referIds);
                // Fields that nothing refers to receive null, not an empty array.
                implField.SetReferencedFieldIds(referIds == null ? null : referIds.ToArray());
            }
        }

        /// <summary>
        /// A TableLink is a lookup and yields Empty unless its link is auto-input. In that case it
        /// falls through to the AutoLink case and returns the link's source field id. Every other
        /// data type, and a null field, yields Empty.
        /// </summary>
        private static FieldId GetSourceFieldId(IField field)
        {
            if (field == null)
            {
                return FieldId.Empty;
            }

            switch (field.DataType)
            {
                case DataType.TableLink:
                    if (!field.LinkInfo.IsAutoInput)
                    {
                        // ルックアップ
                        break;
                    }
                    goto case DataType.AutoLink;

                case DataType.AutoLink:
                    // 自動データ連携 or ルックアップ (入力ロック)
                    return field.LinkInfo.SourceFieldId;
            }
            return FieldId.Empty;
        }


        [Conditional("DEBUG")]
        internal static void VerifyAccessLock(this IBand band, bool isShared = true)
        {
            // The result of IsBound is discarded.
            band.IsBound();
        }

        [Conditional("DEBUG")]
        internal static void VerifySchema(this IBand band, ISchema schema)
        {
        }

        [Conditional("DEBUG")]
        internal static void VerifyTable(this IBand band, FieldId fieldId)
        {
        }

        [Conditional("DEBUG")]
        internal static void VerifyField(this IBand band, IField field)
        {
        }

        [Conditional("DEBUG")]
        internal static void VerifyFieldId(this IBand band, FieldId fieldId)
        {
            if (fieldId.IsEmpty)
            {
                return;
            }
        }

        /// <summary>
        /// A null value returns early. For a link field, the value is cast to RecordId[] when the
        /// field is multi-value and to RecordId otherwise, so in DEBUG builds a value of another
        /// type raises InvalidCastException.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void VerifyValueType(this IBand band, FieldId fieldId, object value, bool isSet)
        {
            IField field = band.GetField(fieldId);

            if (value == null)
            {
                return;
            }

            var type = value.GetType();

            if (FieldExtensions.IsLink(field, true))
            {
                TableId linkTableId = field.LinkInfo.LinkTableId;
                ITable linkTable = band.GetDatabase().GetTable(linkTableId);
                if (field.IsMultiValue)
                {
                    foreach (var r in (RecordId[])value)
                    {
                    }
                }
                else
                {
                    var vR = (RecordId)value;
                }
            }
        }

        [Conditional("DEBUG")]
        internal static void VerifyStructure(this IBand band, ISchema schema, BandId parentId)
        {
            foreach (var childrenId in band.FieldIds)
            {
                IField childField = band.GetField(childrenId);
            }
        }
    }
}
