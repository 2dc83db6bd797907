/*
 * Space-level permission flags for renaming the space, working with databases and the trash box,
 * joining and releasing terminals, and managing users, plus per-database overrides keyed by a
 * long. Merge fills each null flag from the parent and merges the database dictionary, then
 * returns this same instance. SpacePermissionsContent relies on this to resolve a group against
 * its parent group.
 */
namespace WebApiCommon.ShareSpace.Permissions
{
    public class SpaceDetailPermissionsContent :
        IMergeable<SpaceDetailPermissionsContent>
    {
        public bool? SpaceRename { get; set; }
        public bool? DbOpen { get; set; }
        public bool? DbAdd { get; set; }
        public bool? DbDelete { get; set; }
        public bool? DbRename { get; set; }
        public bool? DbHistory { get; set; }
        public bool? DbDownload { get; set; }
        public bool? DbRestore { get; set; }
        public bool? DbShowTrashBox { get; set; }
        public bool? DbReturnFromTrashBox { get; set; }
        public PermissionsContentDictionary<long, SpaceDbPermissionsContent> Dbs { get; set; }
        public bool? TerminalJoin { get; set; }
        public bool? TerminalRelease { get; set; }
        public bool? UserManagement { get; set; }
        public bool? UserPermissions { get; set; }
        public bool? UserHistory { get; set; }

        public SpaceDetailPermissionsContent Merge(SpaceDetailPermissionsContent parent)
        {
            if (parent == null)
            {
                return this;
            }

            SpaceRename = SpaceRename ?? parent.SpaceRename;
            DbOpen = DbOpen ?? parent.DbOpen;
            DbAdd = DbAdd ?? parent.DbAdd;
            DbDelete = DbDelete ?? parent.DbDelete;
            DbRename = DbRename ?? parent.DbRename;
            DbHistory = DbHistory ?? parent.DbHistory;
            DbDownload = DbDownload ?? parent.DbDownload;
            DbRestore = DbRestore ?? parent.DbRestore;
            DbShowTrashBox = DbShowTrashBox ?? parent.DbShowTrashBox;
            DbReturnFromTrashBox = DbReturnFromTrashBox ?? parent.DbReturnFromTrashBox;
            // When there is no local dictionary, the parent's is taken by reference, so a later
            // merge into it also changes the parent. Otherwise the per-database entries are merged
            // key by key.
            Dbs = Dbs?.Merge(parent.Dbs) ?? parent.Dbs;
            TerminalJoin = TerminalJoin ?? parent.TerminalJoin;
            TerminalRelease = TerminalRelease ?? parent.TerminalRelease;
            UserManagement = UserManagement ?? parent.UserManagement;
            UserPermissions = UserPermissions ?? parent.UserPermissions;
            UserHistory = UserHistory ?? parent.UserHistory;

            return this;
        }
    }
}
