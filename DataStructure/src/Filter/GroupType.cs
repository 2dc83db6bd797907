/*
 * Four group kinds numbered 0 through 3, with Root as the zero default.
 */
namespace DataStructure.Filter
{
    public enum GroupType
    {
        Root = 0, // ルート化があったときの検索用
        ChildBand = 1,
        LinkField = 2,
        RefTable = 3,
    }
}
