/*
 * Holds the editable table-link settings for a field on top of AbstructLinkSetting and converts
 * them into a LinkFieldInfo. Validation and the summary text both run under the database access
 * lock. Validation checks the chosen ids against the currently settable candidates.
 */
using System.Linq;
using DataStructure;
using UiSupporting;

namespace Main.FieldDefinition.TableLink
{
    public class TableLinkSetting : AbstructLinkSetting, IFieldSetting
    {
        public TableLinkSetting(LinkFieldInfo linkInfo, DefViewField viewField)
            : base(linkInfo, viewField)
        {
        }

        public LinkFieldInfo ToLinkFieldInfo()
        {
            // Source and link field ids are kept only when auto-input is on and are emptied
            // otherwise. This form never produces an auto link.
            return new LinkFieldInfo
            {
                LinkTableId = GetLinkTableId(),
                LinkFieldId = IsAutoInput ? LinkFieldId : FieldId.Empty,
                SourceFieldId = IsAutoInput ? SourceFieldId : FieldId.Empty,
                IsAutoInput = IsAutoInput,
                IsAutoLink = false
            };
        }

        public bool HasSetting()
        {
            // An empty link table id means no link is configured.
            return !GetLinkTableId().IsEmpty;
        }

        public bool IsValid()
        {
            using (Db.BeginAccessLock())
            {
                // When auto-input is on, both the source field and the link field must still be
                // among the settable choices.
                if (IsAutoInput &&
                    (!SettableSourceFields<FieldId>(v => v.Field.Id).Contains(SourceFieldId) ||
                     !SettableLinkFields<FieldId>(f => f.Id, false).Contains(LinkFieldId))) return false;

                // && binds tighter than ||. A self link is valid only when allowed; otherwise the
                // other table must be settable.
                return CanSetSelfLink && IsSelfLink || SettableLinkTables<TableId>(t => t.Id).Contains(LinkOtherTableId);
            }
        }

        public override string ToString()
        {
            // No link gives an empty summary.
            if (!HasSetting()) return "";

            using (Db.BeginAccessLock())
            {
                // The auto-input note is appended to either summary form.
                var memo = IsAutoInput ? "（自動入力）" : "";

                if (IsSelfLink) return "自己リンク" + memo;

                var table = Db.GetTable(LinkOtherTableId);

                return "「" + table.Name + "」とリンク" + memo;
            }
        }
    }
}
