namespace WebApiCommon.ShareSpace.Permissions
{
    /// <summary>
    /// ログインユーザの認可状況。
    /// </summary>
    public class UserPermissions
    {
        /// <summary>
        /// スペースの実行認可状況。
        /// </summary>
        public SpaceDetailPermissionsContent Space { get; set; }

        /// <summary>
        /// DB の実行認可状況。
        /// </summary>
        public DbDetailPermissionsContent Db { get; set; }
    }
}
