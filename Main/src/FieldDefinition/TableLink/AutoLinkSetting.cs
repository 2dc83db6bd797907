/*
 * Link setting for a key link. It turns the edited values back into a LinkFieldInfo and checks
 * them against the base class's candidate lists. HasSetting only checks that the table, link field
 * and source field ids are all filled in. IsValid also confirms that each chosen id is still among
 * the settable choices.
 */
using System.Linq;
using DataStructure;

namespace Main.FieldDefinition.TableLink
{
	public class AutoLinkSetting : AbstructLinkSetting, IFieldSetting
	{
		public AutoLinkSetting(LinkFieldInfo linkInfo, DefViewField viewField) : base(linkInfo, viewField)
		{
		}

		public LinkFieldInfo ToLinkFieldInfo()
		{
			// IsAutoInput is always written as false and IsAutoLink as true, whatever values were
			// loaded.
			return new LinkFieldInfo {
				LinkTableId = GetLinkTableId(),
				LinkFieldId = LinkFieldId,
				SourceFieldId = SourceFieldId,
				IsAutoInput = false,
				IsAutoLink = true
			};
		}

		public bool HasSetting()
		{
			if (GetLinkTableId().IsEmpty)
				return false;

			if (LinkFieldId.IsEmpty)
				return false;

			return !SourceFieldId.IsEmpty;
		}

		public bool IsValid()
		{
			using (Db.BeginAccessLock())
			{
				bool fieldIsValid = SettableSourceFields(v => v.Field.Id).Contains(SourceFieldId);
				// A self link counts as a valid table only while the current table has an id;
				// otherwise the other table must still be among the settable tables.
				bool tableIsValid = (CanSetSelfLink && IsSelfLink) || SettableLinkTables(t => t.Id).Contains(LinkOtherTableId);
				// false is passed because the access lock is already held by the surrounding
				// block.
				return fieldIsValid && tableIsValid && SettableLinkFields(f => f.Id, false).Contains(LinkFieldId);
			}
		}

		public override string ToString()
		{
			if (!HasSetting())
				return "";

			using (Db.BeginAccessLock())
			{
				if (IsSelfLink)
					return "自己リンク";

				var table = Db.GetTable(LinkOtherTableId);
				return "「" + table.Name + "」とキーリンク";
			}
		}

	}
}
