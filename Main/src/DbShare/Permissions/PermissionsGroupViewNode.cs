/*
 * A tree node view model for one permission group that pairs space-level and database-level
 * content. AddChild and UpdateParent keep the Parent links, and UpdateParent also writes the
 * parent's id into SpaceContent.ParentId for the whole subtree. GetAllContent and
 * GetAllParentContent build effective content by merging ancestors onto a clone.
 * GetChangeableContents gathers content for saving.
 */
using System.Collections.Generic;
using Infragistics.Collections;
using UiSupporting.Mvvm;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions;

public class PermissionsGroupViewNode : AbstractViewModel
{
    internal SpacePermissionsContent SpaceContent { get; private set; }

    internal DbPermissionsContent DbContent { get; private set; }

    /// <summary>
    /// Read from SpaceContent on every access, so UpdateContents can change the node's Id.
    /// </summary>
    public PermissionsGroupId Id => SpaceContent.GetGroupId();

    public PermissionsGroupViewNode Parent { get; private set; }

    public PermissionsGroupId ParentId => Parent?.Id ?? PermissionsGroupId.Empty;

    public string Name => SpaceContent.Name;

    public ObservableCollectionExtended<PermissionsGroupViewNode> Children { get; } = new ObservableCollectionExtended<PermissionsGroupViewNode>();

    public bool IsExpanded { get; set; } = true;

    public PermissionsGroupViewNode(SpacePermissionsContent spaceContent, DbPermissionsContent dbContent)
    {
        SpaceContent = spaceContent;
        DbContent = dbContent;
    }

    /// <summary>
    /// Only Name raises a change notification; bindings on other members are not refreshed.
    /// </summary>
    public void UpdateContents(SpacePermissionsContent spaceContent, DbPermissionsContent dbContent)
    {
        SpaceContent = spaceContent;
        DbContent = dbContent;
        OnPropertyChanged("Name");
    }

    public void UpdateParent(PermissionsGroupViewNode parent)
    {
        Parent = parent;
        SpaceContent.ParentId = (parent?.Id ?? PermissionsGroupId.Empty).Value;
        foreach (PermissionsGroupViewNode child in Children)
        {
            child.UpdateParent(this);
        }
    }

    /// <summary>
    /// Sets Parent but not SpaceContent.ParentId; call UpdateParent to keep the two in step.
    /// </summary>
    public void AddChild(PermissionsGroupViewNode child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public (SpacePermissionsContent space, DbPermissionsContent db) GetAllParentContent()
    {
        return GetCompositeContent(Parent);
    }

    public (SpacePermissionsContent space, DbPermissionsContent db) GetAllContent()
    {
        return GetCompositeContent(this);
    }

    /// <summary>
    /// Every piece is cloned, so merging never changes the stored content. Ancestors are merged
    /// from nearest to root: for C under B under A, a clone of C merges B, then A. Returns a pair
    /// of nulls for a null node.
    /// </summary>
    private static (SpacePermissionsContent space, DbPermissionsContent db) GetCompositeContent(PermissionsGroupViewNode baseNode)
    {
        if (baseNode == null)
        {
            return (space: null, db: null);
        }

        SpacePermissionsContent spacePermissionsContent = JsonUtility.SerializingClone(baseNode.SpaceContent);
        DbPermissionsContent dbPermissionsContent = JsonUtility.SerializingClone(baseNode.DbContent);
        for (PermissionsGroupViewNode permissionsGroupViewNode = baseNode.Parent; permissionsGroupViewNode != null; permissionsGroupViewNode = permissionsGroupViewNode.Parent)
        {
            spacePermissionsContent.Merge(JsonUtility.SerializingClone(permissionsGroupViewNode.SpaceContent));
            // Space Merge is used for its effect on the clone, but Db Merge's return value becomes
            // the new result. A null result so far is replaced by a clone of the ancestor's
            // database content.
            dbPermissionsContent = dbPermissionsContent?.Merge(JsonUtility.SerializingClone(permissionsGroupViewNode.DbContent)) ?? JsonUtility.SerializingClone(permissionsGroupViewNode.DbContent);
        }

        return (space: spacePermissionsContent, db: dbPermissionsContent);
    }

    /// <summary>
    /// Groups with ids below NormalMin are not added, but their children are still visited.
    /// Database content is added only when it has a Detail. Both lists are appended in pre-order.
    /// </summary>
    public void GetChangeableContents(List<SpacePermissionsContent> spaceList, List<DbPermissionsContent> dbList)
    {
        if (Id.Value >= PermissionsGroupId.NormalMin.Value)
        {
            spaceList.Add(SpaceContent);
            if (DbContent?.Detail != null)
            {
                dbList.Add(DbContent);
            }
        }

        foreach (PermissionsGroupViewNode child in Children)
        {
            child.GetChangeableContents(spaceList, dbList);
        }
    }
}
