/*
 * Binds a login form's ID text box, password box and auto-login check box to a
 * UserLoginDataContent. SetContent copies stored values into the controls, GetContent writes the
 * user's input back into that same object, and SetFocus moves focus to the field matching an error
 * type.
 */
using System.Windows;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// UserLoginPane.xaml の相互作用ロジック
	/// </summary>
	public partial class UserLoginPane
	{
		#region Member

		public string Id
		{
			get => IdTextBox.Text;
			// A null value is stored as empty text.
			set => IdTextBox.Text = value ?? "";
		}

		public string Pass
		{
			get => PassBox.Password;
			set => PassBox.Password = value ?? "";
		}

		public bool AutoLogin
		{
			// An indeterminate (null) check state reads as false.
			get => AutoLoginCheckBox.IsChecked ?? false;
			set => AutoLoginCheckBox.IsChecked = value;
		}

		#endregion

		#region Constructor

		public UserLoginPane() => InitializeComponent();

		#endregion

		#region Public Method
		
		/// <summary>
		/// userLoginDataContentの内容をこのペインに表示する。
		/// </summary>
		public void SetContent(UserLoginDataContent userLoginDataContent)
		{
			var content = userLoginDataContent.Content;
			Id = content.Id;
			Pass = content.Pass;
			AutoLogin = userLoginDataContent.AutoLogin;
		}

		/// <summary>
		/// ユーザ入力値をuserLoginDataContentに書き込む。
		/// </summary>
		public void GetContent(UserLoginDataContent userLoginDataContent)
		{
			var content = userLoginDataContent.Content;
			content.Id = Id;
			content.Pass = Pass;
			userLoginDataContent.AutoLogin = AutoLogin;
		}

		/// <summary>
		/// エラーの種類によってフォーカスを当てるUIを切り替える。
		/// </summary>
		public void SetFocus(UserLoginErrorType errorType)
		{
			// Error types other than UserId and UserPass leave focus unchanged.
			switch (errorType)
			{
				case UserLoginErrorType.UserId:
					IdTextBox.Focus();
					// Puts the caret after the last character so typing continues at the end of
					// the existing ID.
					IdTextBox.CaretIndex = IdTextBox.Text.Length;
					break;
				case UserLoginErrorType.UserPass:
					PassBox.Focus();
					break;
			}
		}

		#endregion
	}
}
