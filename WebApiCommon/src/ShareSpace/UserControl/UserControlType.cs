/*
 * Kinds of user control action, covering login and logout, renaming the space, database sharing,
 * deletion, renaming and restore, download logins, user changes, password reset, user control on
 * and off, permissions and the admin email, numbered 0 to 17 with no gaps, each carrying a
 * Japanese label through the Name attribute.
 */
using CommonData;

namespace WebApiCommon.ShareSpace.UserControl
{
    public enum UserControlType
    {
        /// <summary>
        /// None carries an empty-string label, unlike every other member.
        /// </summary>
        [Name("")]
        None = 0,
        [Name("接続")]
        Login = 1,
        [Name("切断")]
        Logout = 2,
        [Name("スペース名変更")]
        RenameSpace = 3,
        [Name("共有開始")]
        RegisterDb = 4,
        [Name("ごみ箱へ削除")]
        DeleteDb = 5,
        [Name("DB名変更")]
        RenameDb = 6,
        [Name("リストア(過去に戻す)")]
        RestoreDb = 7,
        [Name("ごみ箱から復元")]
        RestoreTrashDb = 8,
        [Name("DBをダウンロード")]
        LoginForDownload = 9,
        [Name("ユーザー追加")]
        AddUser = 10,
        [Name("ユーザー更新")]
        UpdateUser = 11,
        [Name("ユーザー削除")]
        DeleteUser = 12,
        [Name("パスワードのリセット")]
        ResetUserPassword = 13,
        [Name("ユーザー管理開始")]
        EnableUserControl = 14,
        [Name("ユーザー管理中止")]
        DisableUserControl = 15,
        [Name("アクセス権設定")]
        UpdatePermissions = 16,
        [Name("スペース管理者メール変更")]
        UpdateAdminUserEmail = 17,
    }
}
