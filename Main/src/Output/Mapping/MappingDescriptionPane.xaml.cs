/*
 * Keeps a side pane of WPF controls in step with the selected mapping view node, and writes the
 * user's edits back to that node's group and item. SetNode stores the node and calls
 * UpdateControls, which fills the repeat-group area and the item area from the node's group and
 * item. The fill runs inside a guard on the same non-reentrant block that wraps UpdateNode.
 * UpdateNode is what the combo and numeric change handlers call to copy values into the mapping
 * group and run the redraw callback. The size, sort, filter, custom-item and multi-value buttons
 * open modal dialogs, store their results on the model and refill the pane. Setup must run before
 * SetNode, because the fill reads the table's database and the grid's worksheets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Aspose.Cells.GridDesktop;
using Infragistics.Controls.Editors;
using Main.Output.CustomItem;
using UiSupporting;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.Output.Mapping
{
    public partial class MappingDescriptionPane
    {
        #region フィールド・プロパティ

        /// <summary>
        /// The header texts loaded from the XAML are kept here, so SetHeader can rebuild each
        /// header as this prefix plus the current node name whenever the node changes.
        /// </summary>
        private readonly string _groupNamePrefix;
        private readonly string _itemNamePrefix;
        private UiGlobal _uiGlobal;
        private DataStructure.ITable _table;
        private MappingType _mappingType;
        private GridDesktop _gridDesktop;
        /// <summary>
        /// Callback given by Setup and run after the model changes; every call site uses ?.Invoke,
        /// so it may be null.
        /// </summary>
        private Action _redrawElementsAction;
        /// <summary>
        /// Node currently shown; when it is null, both areas are disabled and their controls are
        /// cleared.
        /// </summary>
        private MappingViewNode _viewNode;

        private DataStructure.IDatabase Db => _table.Db;

        #endregion // フィールド・プロパティ

        #region 初期化

        public MappingDescriptionPane()
        {
            InitializeComponent();

            // 共通設定
            _groupNamePrefix = RepeatHeaderTextBlock.Text ?? "";
            _itemNamePrefix = ItemHeaderTextBlock.Text ?? "";
            // The location row stays hidden, even though UpdateItemControls keeps
            // LocationTextBox's text up to date.
            LocationTextBlock.Visibility = Visibility.Collapsed;
            LocationTextBox.Visibility = Visibility.Collapsed;

            // ボタン押下対象
            IncreaseItems(false);
            ControlUtility.SetupSelectComboEditor(RepeatOrientationComboEditor);
            RepeatOrientationComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(RepeatOrientation));
            ControlUtility.SetupSelectComboEditor(RepetitionMethodComboEditor);
            RepetitionMethodComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(RepetitionMethod));
            // With an int value type, UpdateGroupNode's "as int?" yields the entered number; any
            // other value, including an empty input, is stored as null.
            RepetitionMaxNumericInput.ValueType = typeof(int);
            // Each editor writes back through UpdateNode; UpdateControls sets the same properties
            // while holding the guard on _updateNodeBlock.
            RepeatOrientationComboEditor.SelectionChanged += (a, b) => UpdateNode();
            RepetitionMethodComboEditor.SelectionChanged += (a, b) => UpdateNode();
            RepetitionMaxNumericInput.ValueChanged += (a, b) => UpdateNode();
            SizeButton.Click += SizeButtonClick;
            SortButton.Click += SortButtonClick;
            FilterButton.Click += FilterButtonClick;
            ItemSettingButton.Click += ItemSettingButtonClick;
            MultiValueButton.Click += MultiValueButtonClick;

            // 項目数のリンク
            IncreaseItemsHelpLink.SetAction(() => IncreaseItems(true));
            DecreaseItemsHelpLink.SetAction(() => IncreaseItems(false));
        }

        /// <summary>
        /// Switches between the short and the expanded layout: true shows the size, sort and filter
        /// rows with the decrease link, false hides them and shows the increase link, so one of the
        /// two links is visible at a time.
        /// </summary>
        private void IncreaseItems(bool increase)
        {
            var visibility = increase ? Visibility.Visible : Visibility.Collapsed;
            SizeTextBlock.Visibility = SizeGrid.Visibility = visibility;
            SortTextBlock.Visibility = SortGrid.Visibility = visibility;
            FilterTextBlock.Visibility = FilterGrid.Visibility = visibility;
            IncreaseItemsHelpLink.Visibility = increase ? Visibility.Collapsed : Visibility.Visible;
            DecreaseItemsHelpLink.Visibility = increase ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion // 初期化

        #region メソッド

        /// <summary>
        /// Stores the collaborators and shows no node. For label mappings the repetition-method
        /// combo is disabled, but it still displays the group's value.
        /// </summary>
        public void Setup(UiGlobal uiGlobal, DataStructure.ITable table, GridDesktop gridDesktop,
            MappingType mappingType, Action redrawElementsAction)
        {
            _uiGlobal = uiGlobal;
            _table = table;
            _mappingType = mappingType;
            _gridDesktop = gridDesktop;
            _redrawElementsAction = redrawElementsAction;
            if (mappingType == MappingType.Label) RepetitionMethodComboEditor.IsEnabled = false;
            SetNode(null);
        }

        /// <summary>
        /// Shared by UpdateNode, which runs its write-back through Run, and UpdateControls, which
        /// holds Guard while it sets control values.
        /// </summary>
        private readonly NonReentrantBlock _updateNodeBlock = new NonReentrantBlock();

        /// <summary>
        /// Group and item are both looked up from _viewNode, so one node can yield a group, an item
        /// or both, and each present part is updated before the redraw.
        /// </summary>
        private void UpdateNode()
        {
            _updateNodeBlock.Run(() =>
            {
                var groupNode = _viewNode?.GetGroupViewNode();
                if (groupNode?.MappingGroup is { } mappingGroup)
                {
                    UpdateGroupNode(mappingGroup);
                }
                var itemNode = _viewNode?.GetItemViewNode();
                if (itemNode?.MappingItem is { } mappingItem)
                {
                    UpdateItemNode(mappingItem);
                }

                _redrawElementsAction?.Invoke();
            });
        }

        public void SetNode(MappingViewNode viewNode)
        {
            _viewNode = viewNode;
            UpdateControls();
        }

        /// <summary>
        /// Copying _viewNode to a local keeps one node for the whole fill. The size, custom-item
        /// and multi-value dialogs pass shouldRedraw true; sort, filter and SetNode leave it false.
        /// </summary>
        public void UpdateControls(bool shouldRedraw = false)
        {
            var viewNode = _viewNode;
            using (_updateNodeBlock.Guard())
            {
                var groupNode = viewNode?.GetGroupViewNode();
                var itemNode = viewNode?.GetItemViewNode();
                SetHeader(RepeatHeaderTextBlock, _groupNamePrefix, groupNode?.Name);
                SetHeader(ItemHeaderTextBlock, _itemNamePrefix, itemNode?.Name);
                UpdateGroupControls(groupNode);
                UpdateItemControls(itemNode);
            }
            // The redraw runs only after the guard has been released.
            if (shouldRedraw) _redrawElementsAction?.Invoke();
        }

        /// <summary>
        /// Reads the group under the database access lock. With a null node every control gets null
        /// or an empty string, and the area is disabled.
        /// </summary>
        private void UpdateGroupControls(MappingViewNode groupNode)
        {
            using (Db.BeginAccessLock())
            {
                var mappingGroup = groupNode?.MappingGroup;
                RepeatGroupArea.IsEnabled = groupNode is not null;
                RepeatOrientationComboEditor.SelectedValue = mappingGroup?.RepeatOrientation;
                RepetitionMethodComboEditor.SelectedValue = mappingGroup?.RepetitionMethod;
                RepetitionMaxNumericInput.Value = mappingGroup?.RepetitionMax;
                // Size, sort and filter are shown only as summary texts; they are edited through
                // their dialogs.
                SizeTextBox.Text = mappingGroup?.RepetitionSize?.GetText() ?? "";
                SortTextBox.Text = mappingGroup?.GetSortText() ?? "";
                FilterTextBox.Text = mappingGroup?.GetFilterText() ?? "";
            }
        }

        /// <summary>
        /// Unboxes the combo selections into the group's enum properties.
        /// </summary>
        private void UpdateGroupNode(MappingGroup mappingGroup)
        {
            mappingGroup.RepeatOrientation = (RepeatOrientation)RepeatOrientationComboEditor.SelectedValue;
            mappingGroup.RepetitionMethod = (RepetitionMethod)RepetitionMethodComboEditor.SelectedValue;
            mappingGroup.RepetitionMax = RepetitionMaxNumericInput.Value as int?;
        }

        /// <summary>
        /// The area is enabled only when there is an item level. The setting button is enabled only
        /// when GetItemSettingAction returns an action, and the multi-value row only for
        /// multi-value items.
        /// </summary>
        private void UpdateItemControls(MappingViewNode itemNode)
        {
            MappingItem mappingItem = itemNode?.MappingItem;
            ItemGroupBox.IsEnabled = itemNode is not null;
            ItemTypeTextBox.Text = GetItemTypeName(mappingItem?.ValueInfo?.ValueType);
            ItemSettingButton.IsEnabled = GetItemSettingAction(mappingItem, itemNode?.GetGroupViewNode()) is not null;
            LocationTextBox.Text = GetLocationName(mappingItem);
            MultiValueGrid.IsEnabled = mappingItem?.ValueInfo?.IsMultiValue == true;
            MultiValueTextBox.Text = mappingItem?.ValueInfo?.MultiValueInfo?.GetText() ?? "";
        }

        private void UpdateItemNode(MappingItem mappingItem)
        {
        }

        /// <summary>
        /// A null type, meaning no item, shows an empty label; Field and Custom get their own
        /// labels, and any other enum value throws ArgumentOutOfRangeException.
        /// </summary>
        private string GetItemTypeName(MappingValueType? valueType)
        {
            return valueType switch
            {
                null => "",
                MappingValueType.Field => "通常",
                MappingValueType.Custom => "カスタム",
                _ => throw new ArgumentOutOfRangeException(nameof(valueType), valueType, null),
            };
        }

        /// <summary>
        /// Builds a sheet-and-cell reference from the item's sheet index, row and column. For
        /// example, SheetIndex 0, Row 2 and Column 1 on a sheet named Sheet1 give Sheet1!B3. A null
        /// item or an index outside the grid's worksheets gives an empty string.
        /// </summary>
        private string GetLocationName(MappingItem item)
        {
            if (item is { SheetIndex: var sheetIndex }
                && sheetIndex >= 0
                && sheetIndex < _gridDesktop.Worksheets.Count)
            {
                var worksheet = _gridDesktop.Worksheets[sheetIndex];
                var cell = worksheet.Cells[item.Row, item.Column];
                return worksheet.Name + "!" + cell.Name;
            }
            return "";
        }

        /// <summary>
        /// With prefix "Repeat" and name "G1" the header reads Repeat：G1, joined by a full-width
        /// colon; a null or empty name leaves only the prefix.
        /// </summary>
        private static void SetHeader(TextBlock textBlock, string prefix, string name)
        {
            textBlock.Text = string.IsNullOrEmpty(name) ? prefix : prefix + "：" + name;
        }

        /// <summary>
        /// The dialog result is read whatever ShowDialog returns: a null RepetitionSize counts as
        /// cancel and leaves the group unchanged, and any other value is stored and redrawn.
        /// </summary>
        private void SizeButtonClick(object sender, RoutedEventArgs e)
        {
            var mappingGroup = _viewNode?.GetGroupViewNode()?.MappingGroup;
            if (mappingGroup is null) return;
            var dialog = new SizeSettingWindow(mappingGroup) { Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
            var result = dialog.RepetitionSize;
            if (result != null)
            {
                mappingGroup.RepetitionSize = result;
                UpdateControls(shouldRedraw: true);
            }
        }

        /// <summary>
        /// The dialog is given the group's target band and current sort fields; any dialog result
        /// other than true leaves the group unchanged.
        /// </summary>
        private void SortButtonClick(object sender, RoutedEventArgs e)
        {
            var mappingGroup = _viewNode?.GetGroupViewNode()?.MappingGroup;
            if (mappingGroup is null) return;
            var dialog = new SortSettingWindow(_uiGlobal, mappingGroup.GetTargetBand(), mappingGroup.SortingFields) {
                Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dialog.ShowDialog() != true) return;
            mappingGroup.SortingFields = dialog.ResultSortingFields;
            UpdateControls();
        }

        /// <summary>
        /// Works like sorting: the filter condition is replaced only when the dialog returns true.
        /// </summary>
        private void FilterButtonClick(object sender, RoutedEventArgs e)
        {
            var mappingGroup = _viewNode?.GetGroupViewNode()?.MappingGroup;
            if (mappingGroup is null) return;
            var dialog = new FilterSettingWindow(_uiGlobal, mappingGroup.GetTargetBand(), mappingGroup.FilterCondition) {
                Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dialog.ShowDialog() != true) return;
            mappingGroup.FilterCondition = dialog.ResultCondition;
            UpdateControls();
        }

        /// <summary>
        /// Does nothing when GetItemSettingAction finds no action for the item.
        /// </summary>
        private void ItemSettingButtonClick(object sender, RoutedEventArgs e)
        {
            GetItemSettingAction(_viewNode?.MappingItem, _viewNode?.GetGroupViewNode())?.Invoke();
        }

        /// <summary>
        /// Only custom items have a setting action. Field items and a missing item return null,
        /// which both disables the button and makes a click do nothing.
        /// </summary>
        private Action GetItemSettingAction(MappingItem mappingItem, MappingViewNode groupViewNode)
        {
            return mappingItem?.ValueInfo?.ValueType switch
            {
                MappingValueType.Field => null,
                MappingValueType.Custom => () => OpenCustomItemSetting(mappingItem, groupViewNode),
                _ => null,
            };
        }

        /// <summary>
        /// Callers must pass an item whose ValueInfo is a MappingCustomValueInfo, or the cast
        /// throws. The dialog's item tree is rooted at the mapping group when there is one, and at
        /// the whole table otherwise.
        /// </summary>
        public void OpenCustomItemSetting(MappingItem mappingItem, MappingViewNode groupViewNode)
        {
            var mappingCustomValueInfo = (MappingCustomValueInfo) mappingItem.ValueInfo;
            // 設定画面用のルート項目の取得（出現位置より後に出現するものは設定対象外に）
            var mappingGroup = groupViewNode?.MappingGroup;
            var rootItem = mappingGroup != null
                ? LayerViewItem.CreateItem(mappingGroup, null)
                : LayerViewItem.CreateRootItem(_table, null);

            // 設定画面を開く
            var dialog = new CustomItemSettingWindow(_uiGlobal, _mappingType, mappingCustomValueInfo.CustomItemInfo,
                rootItem, null) {
                Owner = ControlUtility.FindWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dialog.ShowDialog() != true) return;

            var result = dialog.CustomItemInfo;
            mappingCustomValueInfo.SetCustomItemInfo(result);
            UpdateControls(shouldRedraw: true);
        }

        /// <summary>
        /// Only multi-value items open the dialog; as with the size dialog, a null result counts as
        /// cancel.
        /// </summary>
        private void MultiValueButtonClick(object sender, RoutedEventArgs e)
        {
            var valueInfo = _viewNode?.MappingItem?.ValueInfo;
            if (valueInfo is not { IsMultiValue: true }) return;
            var dialog = new MultiValueSettingWindow(valueInfo.MultiValueInfo) {
                Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
            var result = dialog.MultiValueInfo;
            if (result != null)
            {
                valueInfo.MultiValueInfo = result;
                UpdateControls(shouldRedraw: true);
            }
        }

        #endregion // メソッド
    }
}
