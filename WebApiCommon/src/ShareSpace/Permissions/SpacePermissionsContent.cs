/*
 * One permissions group of a space: its id, parent group id, name and detailed permissions. Merge
 * combines only Detail with a parent group's content and leaves Id, ParentId and Name as they are.
 * GetGroupId and GetParentGroupId turn the raw ints into PermissionsGroupId, with 0 becoming
 * Empty.
 */
using WebApiCommon.ShareSpace.UserControl;

namespace WebApiCommon.ShareSpace.Permissions
{
    public class SpacePermissionsContent : IMergeable<SpacePermissionsContent>, IGroupRelation
    {
        /// <summary>
        /// 権限グループのID。
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 親権限グループのID。
        /// 権限を解決する際、権限が null であった場合に探す親を示す。
        ///
        /// 具体的な使い方は、各 権限Content クラスの Merge 。
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// Id に紐づくグループの名前。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// スペースの権限グループ情報。
        /// </summary>
        public SpaceDetailPermissionsContent Detail { get; set; }

        public PermissionsGroupId GetGroupId()
        {
            return PermissionsGroupId.Get(Id);
        }

        public PermissionsGroupId GetParentGroupId()
        {
            return PermissionsGroupId.Get(ParentId);
        }

        public SpacePermissionsContent Merge(SpacePermissionsContent parent)
        {
            if (parent == null)
            {
                return this;
            }

            // A null Detail takes the parent's object itself; otherwise the parent's Detail fills
            // the gaps in this Detail.
            Detail = Detail?.Merge(parent.Detail) ?? parent.Detail;

            return this;
        }
    }
}
