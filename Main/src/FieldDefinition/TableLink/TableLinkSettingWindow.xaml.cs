/*
 * Runs the dialog that edits a TableLinkSetting. The setting is the DataContext, and choices are
 * refreshed through UpdateControls. UpdateControls is called via a wrapper built by
 * NonReentrant.Method. It sets radio states and combo ItemsSource, and those changes can raise the
 * same Checked and SelectionChanged handlers that call back into it. Changing the link table
 * clears the chosen link field. Changing the source field keeps it. OK validates first and reports
 * the result through IsOk.
 */
using System;
using System.Windows;
using Infragistics.Windows.Editors;
using UiSupporting.UiUtilities;
using DataStructure;
using UiSupporting;

namespace Main.FieldDefinition.TableLink
{
    /// <summary>
    /// TableLinkSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TableLinkSettingWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly DefViewSchema _viewSchema;
        private readonly TableLinkSetting _tableLinkSetting;
        /// <summary>
        /// Every control refresh goes through this wrapper, never through UpdateControls directly.
        /// </summary>
        private readonly Action<bool> _updateControlsMethod;

        /// <summary>
        /// Set only after a successful validation. The caller reads it once the window has closed.
        /// </summary>
        public bool IsOk { get; private set; }

        private IDatabase Db { get { return _uiGlobal.Db; } }

        public TableLinkSettingWindow(UiGlobal uiGlobal, TableLinkSetting tableLinkSetting, DefViewSchema viewSchema)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _viewSchema = viewSchema;
            _tableLinkSetting = tableLinkSetting;

            _updateControlsMethod = NonReentrant.Method<bool>(UpdateControls);

            ControlUtility.SetupGroupBox(MainGroupBox);

            // The self-link flag is passed as false, so messages use search wording.
            var setter = new LinkControlHelper(uiGlobal, viewSchema);

            setter.SetupLinkTableCombo(LinkTableCombo);
            setter.SetupSourceFieldCombo(SourceFieldCombo, false);
            setter.SetupLinkFieldCombo(LinkFieldCombo, false);

            NormalLinkRadioButton.Checked += (a, b) => UpdateSelfLink(false);
            SelfLinkRadioButton.Checked += (a, b) => UpdateSelfLink(true);

            // A new table makes the old link field meaningless, so its selection is cleared.
            LinkTableCombo.SelectionChanged += (a, b) => _updateControlsMethod(true);
            SourceFieldCombo.SelectionChanged += (a, b) => _updateControlsMethod(false);

            OkButton.Click += OkButtonClick;
            CancelButton.Click += (a, b) => Close();

            // Fills the combos once before the bindings attach.
            _updateControlsMethod(false);

            DataContext = tableLinkSetting;
        }

        private void UpdateSelfLink(bool isSelfLink)
        {
            // Self-link is refused when the setting disallows it, and the flag stays unchanged.
            if (isSelfLink && !_tableLinkSetting.CanSetSelfLink)
            {
                // Queued on the dispatcher so that it runs after the current Checked handler
                // returns, not inside it.
                Dispatcher.BeginInvoke(new Action(SelfLinkError));
                return;
            }

            _tableLinkSetting.IsSelfLink = isSelfLink;

            _updateControlsMethod(true);
        }

        private void SelfLinkError()
        {
            _uiGlobal.ShowMessage("自己リンクするには、まずテーブルを追加して下さい。", Title);

            // Re-checks the normal link option after the message is shown.
            NormalLinkRadioButton.IsChecked = true;
            NormalLinkRadioButton.Focus();
        }

        private void UpdateControls(bool forcedClear)
        {
            // All candidate lists are read under one database access lock.
            using (Db.BeginAccessLock())
            {
                if (forcedClear)
                {
                    // Cleared before ItemsSource changes, so no stale link field survives a table
                    // switch.
                    LinkFieldCombo.SelectedValue = null;
                }

                var isSelf = _tableLinkSetting.IsSelfLink;

                // The radio buttons follow the setting. This also reverts a refused self-link
                // choice.
                NormalLinkRadioButton.IsChecked = !isSelf;
                SelfLinkRadioButton.IsChecked = isSelf;

                SourceFieldCombo.ItemsSource = _tableLinkSetting
                    .SettableSourceFields<ComboBoxDataItem>(viewField => new ComboBoxDataItem(viewField.Field.Id, viewField.Name));

                LinkTableCombo.ItemsSource = _tableLinkSetting
                    .SettableLinkTables<ComboBoxDataItem>(table => new ComboBoxDataItem(table.Id, table.Name));

                var linkTable = _tableLinkSetting.GetLinkTable();
                var fromField = _tableLinkSetting.GetSourceField();

                // Link field candidates depend on both the link table and the source field.
                // Without either one, the combo is emptied and disabled.
                if (linkTable == null || fromField == null)
                {
                    LinkFieldCombo.IsEnabled = false;
                    LinkFieldCombo.ItemsSource = null;
                    LinkFieldCombo.SelectedValue = null;
                    return;
                }

                LinkFieldCombo.IsEnabled = true;
                LinkFieldCombo.ItemsSource = _tableLinkSetting
                    .SettableLinkFields<ComboBoxDataItem>(f => new ComboBoxDataItem(f.Id, f.Name), true);
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // An invalid setting keeps the window open with an error message.
            if (_tableLinkSetting.IsValid())
            {
                IsOk = true;
                Close();
            }
            else
            {
                _uiGlobal.ShowMessage("設定内容が不正です。", Title);
            }
        }
    }
}
