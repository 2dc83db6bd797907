/*
 * Describes the user-control feature and links to a help page. OK sets DialogResult true only when
 * no container is open; otherwise it shows a message and closes without a result.
 */
using System.Windows;

namespace Main.DbShare.UserControl
{
	/// <summary>
	/// UserControlDescriptionWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class UserControlDescriptionWindow : Window
	{
		public UserControlDescriptionWindow(UiSupporting.UiGlobal uiGlobal)
		{
			InitializeComponent();

			UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.sharedbhelp.example/_users/"));

			OkButton.Click += (a, b) =>
			{
				if (uiGlobal.HasContainer)
				{
					uiGlobal.ShowMessage(
						"機能を有効化するにはデータベースを閉じて、Brirarel のみ起動して実行して下さい。", Title);
					Close();
				}
				else
				{
					DialogResult = true;
					Close();
				}
			};
		}
	}
}
