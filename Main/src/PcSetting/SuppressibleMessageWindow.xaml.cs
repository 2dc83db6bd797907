/*
 * Modal usage message that appears only when its type is not suppressed in the PC settings. Its
 * help link closes the message and opens the settings window on the suppression pane, with this
 * message marked.
 */
using System.Windows;

namespace Main.PcSetting
{
	public partial class SuppressibleMessageWindow
	{
		public static void Show(UiSupporting.UiGlobal uiGlobal, UsageMessageType messageType, string title, Window owner)
		{
			if (PcSettingUtility.IsMessageSuppressed(messageType))
			{
				return;
			}

			var window = new SuppressibleMessageWindow
			{
				Title = title,
				Owner = owner,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,

				MessageTextBlock = { Text = PcSettingUtility.GetMessage(messageType) }
			};

			window.SettingHelpLink.SetAction(() =>
			{
				window.Close();
				// This name must equal the suppression pane's DisplayName, or FindTreeNode finds
				// no node and no pane is selected.
				new PcSettingWindow(uiGlobal, "メッセージの抑制", messageType)
				{
					Owner = owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner
				}.ShowDialog();
			});

			window.ShowDialog();
		}

		public SuppressibleMessageWindow()
		{
			InitializeComponent();

			OkButton.Click += (_, _) => Close();
		}
	}
}
