/*
 * Edit lock states of a record; HasDataToCommit hands the decision to EditInfo.
 */
namespace UiSupporting
{
    public enum EditStatus
    {
        NoEdit,
        Locking,
        Locked,
        Commiting
    }
}

namespace UiSupporting
{
    public static class EditStatusExtensions
    {
        public static bool HasDataToCommit(this EditStatus status) => EditInfo.HasDataToCommit(status);
    }
}
