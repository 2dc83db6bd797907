/*
 * Six permission kinds numbered 0 through 5, with Open as the zero default.
 */
namespace DataStructure.Permissions
{
    /// <summary>
    /// データベースの権限タイプを表します。
    /// </summary>
    public enum DbPermissionType
    {
        Open = 0,
        Delete,
        Rename,
        History,
        Download,
        Restore,
    }
}
