/*
 * Dialog that edits an AutoLinkSetting in place, with the setting object as its DataContext. The
 * radio buttons and combos all route into one refresh routine, UpdateControls, which is called
 * through the NonReentrant wrapper. That routine rebuilds the candidate lists under the access
 * lock and enables the link field combo only once both a link table and a source field resolve.
 * IsOk becomes true only when OK is pressed and IsValid passes; Cancel closes and leaves it false.
 */
using DataStructure;
using Infragistics.Windows.Editors;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.FieldDefinition.TableLink
{
	public partial class AutoLinkSettingWindow
	{
		private readonly UiGlobal _uiGlobal;
		private readonly DefViewSchema _viewSchema;
		private readonly AutoLinkSetting _autoLinkSetting;
		private readonly System.Action<bool> _updateControlsMethod;
		public bool IsOk { get; private set; }
		private IDatabase Db => _uiGlobal.Db;

		public AutoLinkSettingWindow(UiGlobal uiGlobal, AutoLinkSetting autoLinkSetting, DefViewSchema viewSchema)
		{
			InitializeComponent();
			_uiGlobal = uiGlobal;
			_viewSchema = viewSchema;
			_autoLinkSetting = autoLinkSetting;
			// Every refresh goes through this wrapper rather than calling UpdateControls directly.
			_updateControlsMethod = NonReentrant.Method<bool>(UpdateControls);

			ControlUtility.SetupGroupBox(MainGroupBox);
			var controlHelper = new LinkControlHelper(uiGlobal, viewSchema);

			controlHelper.SetupSourceFieldCombo(SourceFieldCombo, true);
			controlHelper.SetupLinkTableCombo(LinkTableCombo);
			controlHelper.SetupLinkFieldCombo(LinkFieldCombo, true);

			NormalLinkRadioButton.Checked += (a, b) => UpdateSelfLink(false);
			SelfLinkRadioButton.Checked += (a, b) => UpdateSelfLink(true);

			SourceFieldCombo.SelectionChanged += (a, b) => _updateControlsMethod(false);
			// Changing the link table passes true, so a link field picked from the previous table
			// is cleared; changing the source field keeps it.
			LinkTableCombo.SelectionChanged += (a, b) => _updateControlsMethod(true);

			OkButton.Click += OkButtonClick;
			CancelButton.Click += (a, b) => Close();

			// The first fill runs before DataContext is set, and it does not clear the stored link
			// field.
			_updateControlsMethod(false);
			DataContext = autoLinkSetting;
		}

		private void UpdateSelfLink(bool isSelfLink)
		{
			// Choosing self link on a table with no id is refused, and IsSelfLink is left
			// unchanged.
			if (isSelfLink && !_autoLinkSetting.CanSetSelfLink)
			{
				// The message and the reset to the normal option are posted through the
				// Dispatcher, so they run after the current Checked event has finished.
				Dispatcher.BeginInvoke((System.Action)SelfLinkError);
				return;
			}
			_autoLinkSetting.IsSelfLink = isSelfLink;
			_updateControlsMethod(true);
		}

		private void SelfLinkError()
		{
			_uiGlobal.ShowMessage("自己リンクするには、まずテーブルを追加して下さい。", Title);
			NormalLinkRadioButton.IsChecked = true;
			NormalLinkRadioButton.Focus();
		}

		private void UpdateControls(bool forcedClear)
		{
			using (Db.BeginAccessLock())
			{
				if (forcedClear)
					LinkFieldCombo.SelectedValue = null;

				bool isSelfLink = _autoLinkSetting.IsSelfLink;

				// Both radios are set from the setting, so they always show its current IsSelfLink
				// value.
				NormalLinkRadioButton.IsChecked = !isSelfLink;
				SelfLinkRadioButton.IsChecked = isSelfLink;

				SourceFieldCombo.ItemsSource = _autoLinkSetting.SettableSourceFields(viewField => new ComboBoxDataItem(viewField.Field.Id, viewField.Name));
				LinkTableCombo.ItemsSource = _autoLinkSetting.SettableLinkTables(table => new ComboBoxDataItem(table.Id, table.Name));

				var table = _autoLinkSetting.GetLinkTable();
				var field = _autoLinkSetting.GetSourceField();
				// The link field list needs both a link table and a source field; if either is
				// missing, the combo is disabled and emptied.
				if (table == null || field == null)
				{
					LinkFieldCombo.IsEnabled = false;
					LinkFieldCombo.ItemsSource = null;
					LinkFieldCombo.SelectedValue = null;
					return;
				}

				LinkFieldCombo.IsEnabled = true;
				// true makes SettableLinkFields take its own access lock, in addition to the one
				// held here.
				LinkFieldCombo.ItemsSource = _autoLinkSetting.SettableLinkFields(f => new ComboBoxDataItem(f.Id, f.Name), true);
			}
		}

		private void OkButtonClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// Invalid settings keep the window open and show a message instead of closing.
			bool isOk = _autoLinkSetting.IsValid();
			if (isOk)
			{
				IsOk = true;
				Close();
				return;
			}
			_uiGlobal.ShowMessage("設定内容が不正です。", Title);
		}
	}
}
