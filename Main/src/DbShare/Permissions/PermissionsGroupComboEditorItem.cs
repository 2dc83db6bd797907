/*
 * Holds one permission group entry for a combo editor: its id, its display text, its child entries
 * and a Layer depth. The code here never fills Children or Layer.
 */
using System.Collections.Generic;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions;

public class PermissionsGroupComboEditorItem
{
    public List<PermissionsGroupComboEditorItem> Children { get; } = new List<PermissionsGroupComboEditorItem>();

    public PermissionsGroupId Value { get; }

    public string DisplayText { get; }

    public int Layer { get; set; }

    public PermissionsGroupComboEditorItem(PermissionsGroupId id, string name)
    {
        Value = id;
        DisplayText = name;
    }
}
