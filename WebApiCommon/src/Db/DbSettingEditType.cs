/*
 * Kinds of setting edit; each non-zero member carries a Japanese Name label.
 */
using CommonData;

namespace WebApiCommon.Db
{
    public enum DbSettingEditType
    {
        None = 0,
        [Name("追加")]
        Add = 1,
        [Name("更新")]
        Update = 2,
        [Name("削除")]
        Delete = 3,
    }
}
