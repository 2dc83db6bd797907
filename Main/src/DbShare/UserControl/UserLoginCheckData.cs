// CS1591警告を抑止
#pragma warning disable CS1591

using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// ユーザーログインチェック取得データ
	/// </summary>
	public class UserLoginCheckData
	{
		/// <summary>
		/// The constructor sets each part as passed, and only Result is guaranteed to be
		/// meaningful, so the other parts should be read after Result is checked.
		/// </summary>
		public UserLoginCheckResult Result { get; }
		public UserLoginContent LoginContent { get; }
		public UserInfoResult? UserInfo { get; }
		public UserPermissions? Permissions { get; }
		public UserControlDbInfoContent? DbInfo { get; }

		public UserLoginCheckData(UserLoginCheckResult result, UserLoginContent loginContent, UserInfoResult? userInfo, UserPermissions? permissions, UserControlDbInfoContent dbInfo)
		{
			this.Result = result;
			this.LoginContent = loginContent;
			this.UserInfo = userInfo;
			this.Permissions = permissions;
			this.DbInfo = dbInfo;
		}

		public static UserLoginCheckData Error(UserLoginCheckResult result)
		{
			// Builds a failure value that carries only the result, with login content, user info,
			// permissions and DB info all null.
			return new UserLoginCheckData(result, null, null, null, null);
		}
	}
}
