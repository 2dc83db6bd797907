/*
 * Edits the card-display settings through one combo box: the constructor fills it with the values
 * of CardRecordPositionBarSize, UpdateControls selects the stored value, and GetContent reads the
 * selection back into a fresh PcSettingCardContent that replaces content.Card.
 */
using System.Windows.Controls;
using CommonData;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.PcSetting
{
	/// <summary>
	/// CardSettingPane.xaml の相互作用ロジック
	/// </summary>
	public partial class CardSettingPane : UserControl, IPcSettingPane
	{
		public string DisplayName => "カード";

		public CardSettingPane()
		{
			InitializeComponent();
			ControlUtility.SetupSelectComboEditor(RecordPositionBarSizeComboEditor, null, null);
			RecordPositionBarSizeComboEditor.ItemsSource = ComboEditorItem<CardRecordPositionBarSize>.GetEnumItems(null);
		}

		public void Initialize(UiGlobal uiGlobal)
		{
		}

		public void UpdateControls(PcSettingContent content)
		{
			// When content or its Card is null, the combo box shows the default of a new
			// PcSettingCardContent, which is Medium.
			var setting = content?.Card ?? new PcSettingCardContent();
			RecordPositionBarSizeComboEditor.SelectedValue = setting.RecordPositionBarSize;
		}

		public string CheckSetting(PcSettingCheckContext context)
		{
			return null;
		}

		public void GetContent(PcSettingContent content, PcSettingCheckContext checkContext)
		{
			var setting = new PcSettingCardContent();
			// With nothing selected, the saved size is the Medium default, not the previous value.
			if (RecordPositionBarSizeComboEditor.SelectedValue is CardRecordPositionBarSize size)
			{
				setting.RecordPositionBarSize = size;
			}

			content.Card = setting;
		}
	}
}
