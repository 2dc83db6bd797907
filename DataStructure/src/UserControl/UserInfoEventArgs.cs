/*
 * Carries one UserInfoResult to event handlers; it is set at construction and read-only
 * afterwards.
 */
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.UserControl
{
	/// <summary>
	/// ユーザー情報イベントの引数
	/// </summary>
	public class UserInfoEventArgs
	{
		public UserInfoResult UserInfo { get; }

		public UserInfoEventArgs(UserInfoResult userInfo)
		{
			UserInfo = userInfo;
		}
	}
}
