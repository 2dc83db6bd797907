/*
 * Three edit permissions numbered 0 through 2, with Add as zero.
 */
namespace DataStructure.Permissions
{
    /// <summary>
    /// 表とレコードの編集権限タイプを表します。
    /// </summary>
    public enum EditPermissionType
    {
        Add = 0,
        Change,
        Delete,
    }
}
