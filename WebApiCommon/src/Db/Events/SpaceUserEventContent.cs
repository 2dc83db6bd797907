/*
 * Event data carrying one space user's info result.
 */
using WebApiCommon.ShareSpace.UserControl;

namespace WebApiCommon.Db.Events
{
    public class SpaceUserEventContent
    {
        public UserInfoResult UserInfo { get; set; }
    }
}
