namespace WebApiCommon.ShareSpace.Permissions
{
    /// <summary>
    /// 権限取得の結果取得用。
    /// </summary>
    public class PermissionsContent
    {
        /// <summary>
        /// PermissionsContent を取得した時刻。
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// 権限グループの最大ID。
        /// </summary>
        public int LastGroupId { get; set; }

        /// <summary>
        /// 各スペースの権限。
        /// </summary>
        public SpacePermissionsContent[] Space { get; set; }

        /// <summary>
        /// DB一覧に出てくるDBそれぞれの権限。
        /// </summary>
        public DbPermissionsContent[] Db { get; set; }
    }
}
