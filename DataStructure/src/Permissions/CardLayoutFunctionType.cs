/*
 * Two card layout functions: Edit is fixed at zero and Display follows as one.
 */
namespace DataStructure.Permissions
{
    /// <summary>
    /// カードレイアウトの機能タイプを表します。
    /// </summary>
    public enum CardLayoutFunctionType
    {
        Edit = 0,
        Display,
    }
}
