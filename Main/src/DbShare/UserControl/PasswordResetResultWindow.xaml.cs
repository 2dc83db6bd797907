/*
 * Shows the result of a password reset: the user's new password, a copy button, and one of three
 * explanatory panels picked by the Type argument.
 */
using System;
using System.Windows;
using UiSupporting;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// PasswordResetResultWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class PasswordResetResultWindow
	{
		public enum Type { Self, Other , AdminByEmail }

		public string Password
		{
			get => PasswordTextBox.Text;
			set => PasswordTextBox.Text = value;
		}

		public PasswordResetResultWindow(UiGlobal uiGlobal, SpaceUser user, Type type)
		{
			InitializeComponent();

			MsgTextBlock.Text = "ユーザー" +
								"「" + user.GetDisplayName() + "」のパスワードをリセットしました。";

			Password = user.LoginPass;

			// All panels are hidden first so the switch below leaves exactly one visible.
			SelfUserPanel.Visibility = Visibility.Collapsed;
			OtherUserPanel.Visibility = Visibility.Collapsed;
			AdminByEmailPanel.Visibility = Visibility.Collapsed;
			switch (type)
			{
			case Type.Self:
				SelfUserPanel.Visibility = Visibility.Visible;
				CloseButton.Content = "アプリ終了";
				// This is hooked to Closed, so MainWindow.Quit(false) runs however this window is
				// closed, not only through the button.
				Closed += (a, b) => uiGlobal.MainWindow.Quit(false);
				break;
			case Type.Other:
				OtherUserPanel.Visibility = Visibility.Visible;
				// IsCancel lets the Escape key press this button and close the window.
				CloseButton.IsCancel = true;
				CloseButton.Content = "閉じる";
				break;
			case Type.AdminByEmail:
				AdminByEmailPanel.Visibility = Visibility.Visible;
				AdminByEmailTextBlock.Text = "ユーザーID「" + user.LoginId + "」と初期パスワードを使ってログインして下さい。";
				CloseButton.IsCancel = true;
				CloseButton.Content = "閉じる";
				break;
			default:
				// Reached only for values outside the three named members, for example an integer
				// cast to Type.
				throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}

			CopyButton.Click += (a, b) => uiGlobal.SetClipboard(Password);
			CloseButton.Click += (a, b) => Close();
		}
	}
}
