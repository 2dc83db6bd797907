/*
 * Exposes a permissions group id and the id of its parent group.
 */
using WebApiCommon.ShareSpace.Permissions;

namespace WebApiCommon.ShareSpace.UserControl
{
    public interface IGroupRelation
    {
        PermissionsGroupId GetGroupId();
        PermissionsGroupId GetParentGroupId();
    }
}
