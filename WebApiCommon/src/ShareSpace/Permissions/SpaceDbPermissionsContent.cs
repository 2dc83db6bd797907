/*
 * Per-database permission flags within a space, each nullable so that null leaves the decision to
 * the parent. Merge fills the null flags from a parent, edits this instance and returns it.
 * HasValue is true when at least one flag is set.
 */
namespace WebApiCommon.ShareSpace.Permissions
{
    public class SpaceDbPermissionsContent : IMergeable<SpaceDbPermissionsContent>
    {
        public bool? DbOpen { get; set; }
        public bool? DbDelete { get; set; }
        public bool? DbRename { get; set; }
        public bool? DbHistory { get; set; }
        public bool? DbDownload { get; set; }
        public bool? DbRestore { get; set; }

        public bool HasValue()
        {
            return DbOpen.HasValue ||
                DbDelete.HasValue ||
                DbRename.HasValue ||
                DbHistory.HasValue ||
                DbDownload.HasValue ||
                DbRestore.HasValue;
        }

        public SpaceDbPermissionsContent Merge(SpaceDbPermissionsContent parent)
        {
            if (parent == null)
            {
                return this;
            }

            // A flag already set here, true or false, is never overwritten by the parent.
            DbOpen = DbOpen ?? parent.DbOpen;
            DbDelete = DbDelete ?? parent.DbDelete;
            DbRename = DbRename ?? parent.DbRename;
            DbHistory = DbHistory ?? parent.DbHistory;
            DbDownload = DbDownload ?? parent.DbDownload;
            DbRestore = DbRestore ?? parent.DbRestore;

            return this;
        }
    }
}
