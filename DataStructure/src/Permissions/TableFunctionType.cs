/*
 * Three functions numbered 0 through 2, with Import as the zero default.
 */
namespace DataStructure.Permissions
{
    /// <summary>
    /// 表とデータベースの機能タイプを表します。
    /// </summary>
    public enum TableFunctionType
    {
        Import = 0,
        Export,
        PrintTable,
    }
}
