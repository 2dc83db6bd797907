/*
 * Login dialog for a named shared space, pre-filled from a UserLoginDataContent; OK writes the
 * input back into that object and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// UserLoginWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class UserLoginWindow : Window
	{
		public UserLoginWindow(
			string spaceName, UserLoginDataContent userLoginDataContent,
			UserLoginErrorType errorType)
		{
			InitializeComponent();
			DescTextBlock.Text = "共有スペース： " + spaceName;

			LoginPane.SetContent(userLoginDataContent);
			// Focus is set on Loaded because controls cannot take keyboard focus before they are
			// shown.
			LoginPane.Loaded += (a, b) => LoginPane.SetFocus(errorType);

			OkButton.Click += (a, b) => Done(userLoginDataContent);
		}

		private void Done(UserLoginDataContent userLoginDataContent)
		{
			LoginPane.GetContent(userLoginDataContent);
			DialogResult = true;
			Close();
		}
	}
}
