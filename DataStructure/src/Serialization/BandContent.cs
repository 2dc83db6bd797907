/*
 * Serializable undo/redo snapshot of a band. The internal constructor copies ids, name, child band
 * ids, field contents and the maximum field id from an IImplBand. The getters turn the stored
 * integers back into BandId values for a given table and replace missing arrays with empty ones.
 * SetContext and GetFunctionVersion are passed on to each non-null field.
 */
using System.Linq;
using DataStructure.Impl;
using DataStructure.Util;

namespace DataStructure.Serialization
{
    /// <summary>
    /// undo/redo用のバンド。
    /// </summary>
    /// <remarks>可変だが次のような制限がある。
    /// ・外部から参照されたときしかロジック層には展開されない</remarks>
    public class BandContent : ActionContent
    {
        public int Id { get; set; }

        public int Parent { get; set; }

        public string Name { get; set; }

        public int[] ChildIds { get; set; }

        /// <summary>
        /// フィールド一覧。
        /// </summary>
        public FieldContent[] Fields { get; set; }

        public int MaxFieldId { get; set; }

        public BandContent()
        {
        }

        /// <summary>
        /// Ids are stored as plain ints via .Value, and each field is wrapped in its own
        /// FieldContent, in the band's FieldIds order.
        /// </summary>
        internal BandContent(IImplBand band)
        {
            this.Id = band.Id.Value;
            this.Parent = band.ParentId.Value;
            this.Name = band.Name;
            this.ChildIds = band.ChildIds.Select(id => id.Value).ToArray();
            this.Fields = band.FieldIds.Select(id => new FieldContent(band.GetImplField(id))).ToArray();
            this.MaxFieldId = band.GetMaxFieldId();
        }

        public BandId GetParentId(ITable table)
        {
            return BandId.Get(table, this.Parent);
        }

        public BandId[] GetChildIds(ITable table)
        {
            // A null ChildIds, for example from a deserialized object that lacks the property,
            // yields the shared empty array instead of null.
            if (this.ChildIds == null) return BandId.EmptyArray;
            return this.ChildIds.Select(i => BandId.Get(table, i)).ToArray();
        }

        public FieldContent[] GetFields()
        {
            // Returns a new zero-length array when Fields is null, so callers can always iterate
            // the result.
            return this.Fields ?? new FieldContent[0];
        }

        protected override void TraverseSettingContext(SharedContext context)
        {
            var fs = this.Fields;
            // A band with no field array passes the context to nothing; null entries are skipped.
            if (fs == null) return;
            foreach (var f in fs)
            {
                f?.SetContext(context);
            }
        }

        public void GetFunctionVersion(VersionContext context, int tableId)
        {
            var fields = this.Fields;
            if (fields is null) return;
            foreach (var f in fields)
            {
                // Null entries in the field array are skipped here, as in TraverseSettingContext.
                f?.GetFunctionVersion(context, tableId);
            }
        }
    }
}
