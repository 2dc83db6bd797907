/*
 * Lists every UsageMessageType as a MessageSuppressionItemPane and keeps the rows in a dictionary
 * keyed by type. UpdateControls sets each check box from the stored suppression flag. GetContent
 * builds a new MessageSuppressionContent from the check boxes and assigns it to content.Message.
 * Both go through PcSettingUtility, so the mapping from type to flag is kept there.
 * SetActiveMessage highlights one row and returns it to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UiSupporting;

namespace Main.PcSetting
{
	/// <summary>
	/// MessageSuppressionPane.xaml の相互作用ロジック
	/// </summary>
	public partial class MessageSuppressionPane : UserControl, IPcSettingPane
	{
		public string DisplayName => "メッセージの抑制";

		/// <summary>
		/// Filled in the constructor with one row per enum value, so the indexer lookups in
		/// UpdateControls and GetContent always find a row.
		/// </summary>
		private readonly Dictionary<UsageMessageType, MessageSuppressionItemPane> _itemDic = new Dictionary<UsageMessageType, MessageSuppressionItemPane>();

		public MessageSuppressionPane()
		{
			InitializeComponent();

			MainGroupBox.Header = DisplayName;

			// すべてのメッセージ種別分を画面に追加する
			foreach (UsageMessageType messageType in System.Enum.GetValues(typeof(UsageMessageType)))
			{
				var messageItemPane = new MessageSuppressionItemPane(messageType);
				_itemDic[messageType] = messageItemPane;
				MainPanel.Children.Add(messageItemPane);
			}
		}

		public void Initialize(UiGlobal uiGlobal)
		{
		}

		public void UpdateControls(PcSettingContent content)
		{
			// A null content or Message is read as a freshly created MessageSuppressionContent.
			var setting = content?.Message ?? new MessageSuppressionContent();
			foreach (UsageMessageType messageType in System.Enum.GetValues(typeof(UsageMessageType)))
			{
				_itemDic[messageType].CaseCheckBox.IsChecked = PcSettingUtility.GetMessageSuppression(setting, messageType);
			}
		}

		public string CheckSetting(PcSettingCheckContext context)
		{
			return null;
		}

		public void GetContent(PcSettingContent content, PcSettingCheckContext checkContext)
		{
			var setting = new MessageSuppressionContent();
			foreach (UsageMessageType messageType in System.Enum.GetValues(typeof(UsageMessageType)))
			{
				// IsChecked is a nullable bool, so comparing it with true treats an indeterminate
				// (null) box as not suppressed.
				var suppress = _itemDic[messageType].CaseCheckBox.IsChecked == true;
				PcSettingUtility.SetMessageSuppression(setting, messageType, suppress);
			}

			content.Message = setting;
		}

		public FrameworkElement SetActiveMessage(UsageMessageType messageType)
		{
			// Searches the panel's children rather than _itemDic and returns null when no row has
			// that type.
			var itemPane = MainPanel.Children.OfType<MessageSuppressionItemPane>().FirstOrDefault(p => p.MessageType == messageType);
			if (itemPane == null) return null;

			itemPane.SetActive();
			return itemPane;
		}
	}
}
