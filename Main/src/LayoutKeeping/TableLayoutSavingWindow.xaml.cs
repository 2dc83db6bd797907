/*
 * A modal dialog that saves the record list pane's current layout, either as the table's standard
 * layout or under a name, and renames or deletes named layouts. It keeps _prevTableContent, a copy
 * of the table's layouts taken at opening or after the last rename or delete. That copy fills the
 * name combo, resolves typed names to layouts, and is passed to the manager as the "previous"
 * version, so edits made elsewhere are rejected. Rename and delete refresh the copy from the
 * manager after they succeed, while OK closes the window first and then sends. Typing in the name
 * box switches the dialog into named mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Infragistics.Controls.Editors;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.DataGrid;
using UiSupporting.UserControls;
using UiSupporting.UiUtilities;
using UtilitiesLib;
using Main.MainPanes.RecordList;
using UtilitiesLib.Basic;
using static Main.LayoutKeeping.TableLayoutContent;
using DataStructure;

namespace Main.LayoutKeeping
{
    public partial class TableLayoutSavingWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly TableLayoutManager _manager;
        private readonly RecordListPane _recordListPane;
        /// <summary>
        /// Replaced after each successful rename or delete; every lookup by name goes against this
        /// copy, not the manager's live content.
        /// </summary>
        private TableLayoutContent.TableContent _prevTableContent;
        /// <summary>
        /// Null until WindowLoaded runs, so the handlers that read it expect the window to be
        /// loaded.
        /// </summary>
        private TextBox _layoutNameInnerTextBox;

        private TableId TableId => _recordListPane.Table.Id;

        public TableLayoutSavingWindow(
           UiGlobal uiGlobal,
           TableLayoutManager manager,
           RecordListPane recordListPane,
           TableLayoutContent.TableContent content)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _manager = manager;
            _recordListPane = recordListPane;
            _prevTableContent = content;

            // Both position combos start at RecordPosition.First until a stored layout says
            // otherwise.
            SetupRecordPositionComboEditor(StandardRecordPositionComboEditor);
            SetupRecordPositionComboEditor(RecordPositionComboEditor);

            Setup(content);

            UsageHelpLink.SetAction(uiGlobal.GetJumpWebPageAction("https://www.product-site.example/_table_layout_saving/"));
            StandardRelativeDateHelpLink.SetHelp("検索条件の日付を「今日」や「昨日」など本日からの相対値で扱えます。");
            StandardFieldOrderHelpLink.SetHelp("フィールド表示順はフィールド名をドラッグすることで変更出来ます。");

            // The named-mode help links reuse the standard-mode texts for the same options.
            RelativeDateHelpLink.SetHelp(StandardRelativeDateHelpLink.HelpMessage);
            FixFieldHelpLink.SetHelp("フィールド表示を固定化したり非表示にしたりするには、フィールド名を右クリックしてメニューから操作して下さい。");
            FieldOrderHelpLink.SetHelp(StandardFieldOrderHelpLink.HelpMessage);
            RecordSortHelpLink.SetHelp("レコード並びを昇順/降順にするにはフィールド名をクリックして下さい。");
            SaveExpansionHelpLink.SetHelp("階層を展開/収縮するには [編集]-[階層を展開] メニューを実行して下さい。");

            // The expansion checkbox is disabled for tables without layers, and its label shows
            // the pane's current default expansion state.
            var hasLayer = HasLayer(recordListPane.Table);
            var expansionText = hasLayer ? (recordListPane.RecordExpansionController.IsDefaultExpanded ? "展開" : "収縮") : "階層がありません";
            SaveExpansionCheckBox.IsEnabled = hasLayer;
            SaveExpansionCheckBox.Content = "階層の展開状態(デフォルト)：" + expansionText;

            LayoutNameComboEditor.SelectionChanged += LayoutNameComboEditorSelectionChanged;
            EditNameButton.Click += EditNameButtonClick;
            DeleteLayoutButton.Click += DeleteLayoutButtonClick;
            OkButton.Click += OkButtonClick;

            Loaded += WindowLoaded;
        }

        private static bool HasLayer(ITable table)
        {
            // The table is queried while holding the database access lock.
            using (table.Db.BeginAccessLock())
                return table.HasLayer();
        }

        private static void SetupRecordPositionComboEditor(XamComboEditor comboEditor)
        {
            ControlUtility.SetupSelectComboEditor(comboEditor);
            comboEditor.ItemsSource = ComboEditorItem<RecordPosition>.GetEnumItems();
            comboEditor.SelectedValue = RecordPosition.First;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes at once so this setup runs only on the first load.
            Loaded -= WindowLoaded;

            // The combo's inner text box is a template part, so it is looked up once the control
            // is loaded rather than in the constructor.
            _layoutNameInnerTextBox = ControlUtility.GetInnerTextBox(LayoutNameComboEditor);
            // The button panel is set before TextChanged is hooked, so the dialog still opens in
            // standard mode.
            UpdateEditButtonPanel();
            _layoutNameInnerTextBox.TextChanged += LayoutNameInnerTextBoxTextChanged;
        }

        // 保存名が画面入力された際
        private void LayoutNameInnerTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Any text change, including clearing the box or setting its text from code after a
            // rename or delete, switches to named mode.
            StandardOn(false);
            UpdateEditButtonPanel();
        }

        private void StandardOn(bool on)
        {
            // The two radio buttons are kept mutually exclusive by setting both together.
            StandardLayoutRadioButton.IsChecked = on;
            NamedLayoutRadioButton.IsChecked = !on;
        }

        // 保存名の有無によりビルトインの「編集」ボタンのenable/disable制御
        // (保存名の入力で実際には無いコンボエディタアイテムを入力されることがある)
        private void UpdateEditButtonPanel()
        {
            // The rename/delete panel is enabled only when the typed text exactly matches a named
            // layout in the copy; a partial name disables it.
            var text = _layoutNameInnerTextBox.Text;
            var content = _prevTableContent.FindNamedLayoutContent(text);
            EditButtonPanel.IsEnabled = content != null;
        }

        private void Setup(TableLayoutContent.TableContent content)
        {
            var baseLayout = content.BaseLayout;
            StandardLayoutRadioButton.IsChecked = true;
            // A missing base layout leaves both standard checkboxes unchecked and the position at
            // First.
            StandardRelativeDateCheckBox.IsChecked = baseLayout?.Filter?.IsRelativeDate == true;
            StandardFieldOrderCheckBox.IsChecked = baseLayout?.FieldLayout?.HasFieldOrder == true;
            if (baseLayout != null)
            {
                StandardRecordPositionComboEditor.SelectedValue = baseLayout.Position;
            }
            SetupLayoutNameCombo(content);
        }

        private void SetupLayoutNameCombo(TableLayoutContent.TableContent content)
        {
            // Combo items carry only names, so each lookup goes back through
            // FindNamedLayoutContent by name.
            var comboEditorItems = content.GetOrderedNamedLayouts().Select(l => new ComboEditorTextItem(l.Name)).ToArray();
            LayoutNameComboEditor.ItemsSource = comboEditorItems;
        }

        private void UpdateNamedControls(TableLayoutContent.LayoutContent layoutContent)
        {
            // Each checkbox shows whether the saved layout contains that part. A null layout
            // clears them all and resets the position to First.
            SearchCheckBox.IsChecked = layoutContent?.Filter != null;
            RelativeDateCheckBox.IsChecked = layoutContent?.Filter?.IsRelativeDate == true;
            FixFieldCheckBox.IsChecked = layoutContent?.FieldLayout != null;
            FieldOrderCheckBox.IsChecked = layoutContent?.FieldLayout?.HasFieldOrder == true;
            RecordSortCheckBox.IsChecked = layoutContent?.Sort != null;
            AggregateCheckBox.IsChecked = layoutContent?.Aggregate != null;
            SaveExpansionCheckBox.IsChecked = layoutContent?.IsDefaultExpanded != null;
            RecordPositionComboEditor.SelectedValue = layoutContent?.Position ?? RecordPosition.First;
        }

        private void LayoutNameComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
        {
            // Reacts only to a choice made from the open drop-down, not to selection changes made
            // while it is closed.
            if (!LayoutNameComboEditor.IsDropDownOpen)
                return;

            var text = _layoutNameInnerTextBox.Text;
            var content = _prevTableContent.FindNamedLayoutContent(text);

            UpdateNamedControls(content);
        }

        // 名前ー保存削除
        private async void DeleteLayoutButtonClick(object sender, RoutedEventArgs e)
        {
            var name = _layoutNameInnerTextBox.Text;
            if (_uiGlobal.ShowMessage($"「{name}」の保存を削除しますか？", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;

            // MainPanel stays disabled until the block exits, on every return path.
            using (UiLock())
            {
                var namedLayout = _prevTableContent.FindNamedLayoutContent(name);
                // If the name is not in the copy, the text is cleared and nothing is sent.
                if (namedLayout == null)
                {
                    _layoutNameInnerTextBox.Text = "";
                    return;
                }

                // The layout from the copy is the one the manager compares against the stored one.
                // On any error message the dialog closes, because its copy is stale.
                var r = await _manager.DeleteLayoutContent(TableId, namedLayout);
                if (!string.IsNullOrEmpty(r))
                {
                    _uiGlobal.ShowMessage(r, Title);
                    Close();
                    return;
                }

                // Takes a fresh copy from the manager as the new baseline; if the table entry is
                // gone, the dialog closes.
                var tableContent = _manager.GetContent()?.FindTableContent(TableId);
                if (tableContent == null)
                {
                    Close();
                    return;
                }

                _prevTableContent = tableContent;
                SetupLayoutNameCombo(tableContent);
            }

            // The clear is queued at Loaded priority, so higher-priority dispatcher work, such as
            // the items refresh, runs first. The resulting TextChanged leaves the dialog in named
            // mode with the edit panel disabled.
            await this.Dispatcher.BeginInvoke(new Action(() => _layoutNameInnerTextBox.Text = ""), DispatcherPriority.Loaded);
        }

        // 名前ー名前の変更
        private async void EditNameButtonClick(object sender, RoutedEventArgs e)
        {
            var name = _layoutNameInnerTextBox.Text;

            // The validator rejects an empty name and any name another layout in the copy already
            // uses. Keeping the same name passes here but then returns before anything is sent.
            var window = new RenameWindow(text =>
            {
                if (string.IsNullOrEmpty(text))
                {
                    _uiGlobal.ShowMessage("変更後の名前を指定して下さい。", "名前の変更");
                    return false;
                }

                if (text != name && _prevTableContent.FindNamedLayoutContent(text) != null)
                {
                    _uiGlobal.ShowMessage("同じ名前の保存が既に存在します。", "名前の変更");
                    return false;
                }

                return true;
            })
            {
                Title = "名前の変更",
                Label = "保存名",
                NameText = name,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return;

            var newName = window.NameText;
            if (name == newName)
                return;

            using (UiLock())
            {
                // The old name is looked up again after the rename dialog closes, against the
                // current copy.
                var namedLayout = _prevTableContent.FindNamedLayoutContent(name);
                if (namedLayout == null)
                {
                    _uiGlobal.ShowMessage("変更対象が見つかりません", Title);
                    return;
                }

                // A clone is renamed so the copy's entry stays intact as the "previous" version
                // for the manager's comparison.
                var newNamedLayout = JsonUtility.SerializingClone(namedLayout);
                newNamedLayout.Name = newName;

                // The rename goes through SetIdAndMerge, which keeps the Id and checks name
                // uniqueness again against the latest content.
                var r = await _manager.UpdateLayoutContent(TableId, newNamedLayout, namedLayout);
                if (!string.IsNullOrEmpty(r))
                {
                    _uiGlobal.ShowMessage(r, Title);
                    Close();
                    return;
                }

                var tableContent = _manager.GetContent()?.FindTableContent(TableId);
                if (tableContent == null)
                {
                    Close();
                    return;
                }

                _prevTableContent = tableContent;
                SetupLayoutNameCombo(tableContent);
            }

            // Puts the new name back in the box at Loaded priority, after the items refresh, so
            // the edit panel finds the renamed layout.
            await this.Dispatcher.BeginInvoke(new Action(() => _layoutNameInnerTextBox.Text = newName), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Returns a disposer that re-enables MainPanel, so the caller's using block restores the
        /// UI on every exit from the block.
        /// </summary>
        private IDisposable UiLock()
        {
            MainPanel.IsEnabled = false;

            return new Disposer(() => MainPanel.IsEnabled = true);
        }

        // 保存
        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Snapshot of the pane's current state, limited to the parts selected for the active
            // mode.
            var newLayoutContent = GetLayoutContent();
            TableLayoutContent.LayoutContent prevNamedLayoutContent;

            if (NamedLayoutRadioButton.IsChecked.GetValueOrDefault())
            {
                newLayoutContent.Name = _layoutNameInnerTextBox.Text;
                if (string.IsNullOrEmpty(newLayoutContent.Name))
                {
                    _uiGlobal.ShowMessage("名前を入力して下さい。", Title);
                    return;
                }

                // A named layout must contain at least one part.
                if (!newLayoutContent.HasContent())
                {
                    _uiGlobal.ShowMessage("保存する項目を選択して下さい。", Title);
                    return;
                }

                // 名前の選択が既存であれば上書きになる
                prevNamedLayoutContent = _prevTableContent.FindNamedLayoutContent(newLayoutContent.Name);
                // An existing name means an overwrite. Taking its Id makes SetIdAndMerge replace
                // that layout instead of adding one, and the user must confirm. A new name keeps
                // the Id unset, so a new Id is assigned.
                if (prevNamedLayoutContent != null)
                {
                    newLayoutContent.Id = prevNamedLayoutContent.Id;

                    if (_uiGlobal.ShowMessage($"「{newLayoutContent.Name}」を上書きしますか？", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        return;

                }
            }
            else
            {
                // Standard mode targets the base layout, and the copy's base layout is the version
                // compared for concurrency.
                newLayoutContent.SetBaseLayout();

                prevNamedLayoutContent = _prevTableContent.BaseLayout;
            }

            // The window closes before sending, so an error is reported as a standalone message
            // and the dialog's selections are not kept.
            Close();

            var r = await _manager.UpdateLayoutContent(TableId, newLayoutContent, prevNamedLayoutContent);
            if (!string.IsNullOrEmpty(r))
                _uiGlobal.ShowMessage(r, Title);
        }

        // 保存するレイアウトの（現在に対する）詳細設定
        private TableLayoutContent.LayoutContent GetLayoutContent()
        {
            if (NamedLayoutRadioButton.IsChecked.GetValueOrDefault())
            {
                var isSearch = SearchCheckBox.IsChecked.GetValueOrDefault();
                var isRelative = RelativeDateCheckBox.IsChecked.GetValueOrDefault();
                var isSort = RecordSortCheckBox.IsChecked.GetValueOrDefault();
                var isFix = FixFieldCheckBox.IsChecked.GetValueOrDefault();
                var isOrder = FieldOrderCheckBox.IsChecked.GetValueOrDefault();
                var isAggregate = AggregateCheckBox.IsChecked.GetValueOrDefault();
                var isSaveExpansion = SaveExpansionCheckBox.IsChecked.GetValueOrDefault();
                // If no RecordPosition is selected, the enum's default value is used.
                var position = (RecordPositionComboEditor.SelectedValue as RecordPosition?).GetValueOrDefault();

                return _recordListPane.GetLayoutContent(isSearch, isRelative, isSort, isFix, isOrder, isAggregate, isSaveExpansion, position);
            }
            else
            {
                // The standard layout always includes search, sort, fixed fields, aggregate and
                // expansion; only the relative date, field order and position come from the user.
                const bool isSearch = true;
                var isRelative = StandardRelativeDateCheckBox.IsChecked.GetValueOrDefault();
                const bool isSort = true;
                const bool isFix = true;
                var isOrder = StandardFieldOrderCheckBox.IsChecked.GetValueOrDefault();
                const bool isAggregate = true;
                const bool isSaveExpansion = true;
                var position = (StandardRecordPositionComboEditor.SelectedValue as RecordPosition?).GetValueOrDefault();

                return _recordListPane.GetLayoutContent(isSearch, isRelative, isSort, isFix, isOrder, isAggregate, isSaveExpansion, position);
            }
        }
    }
}
