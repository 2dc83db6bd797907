/*
 * Shows and edits the properties of the current layout target, which can be a view node, its
 * editor element, or a horizontal or vertical grid header block. SetWindow has to be called first,
 * because the navigation, description and grid column code read the window and navigation panes
 * without null checks. SetTargetItem collapses every panel, shows the one that matches the target,
 * and fills it by calling UpdateControl on the matching property parts. ProcessEvent goes the
 * other way: it copies control values back into the model through the parts, refreshes the node's
 * control and raises PropertyChanged. The row and column selectors do not edit anything; they ask
 * the window to switch to a different grid header block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Infragistics.Controls.Editors;
using Main.Card.Item;
using Main.Card.Item.Layouter;
using Main.Card.ItemLayout.Properties;
using UiSupporting.BreadcrumbNavigation;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// NodePropertyPane.xaml の相互作用ロジック
    /// </summary>
    public partial class NodePropertyPane
    {
        #region 静的フィールド

        /// <summary>
        /// Title shared by the editor-element breadcrumb entry and the child navigation entry, so
        /// both labels always match.
        /// </summary>
        private const string EditorNodeName = "入力欄";

        #endregion

        #region private フィールド

        /// <summary>
        /// The four panels inside DetailGrid; for a non-null target SetTargetItemInternal collapses
        /// all of them and then makes exactly one visible.
        /// </summary>
        private readonly Panel[] _propertyPanels;
        /// <summary>
        /// Parts are grouped by target kind; each group has an UpdateControl method to fill
        /// controls and an Update…Property method to write them back.
        /// </summary>
        private readonly IViewNodePropertyPart[] _viewNodePropertyParts;
        private readonly IEditorPropertyPart[] _editorPropertyParts;
        /// <summary>
        /// Vertical grid blocks have no group of their own, so the row panel holds only its row
        /// selector.
        /// </summary>
        private readonly IGridColumnPropertyPart[] _gridColumnPropertyParts;

        /// <summary>
        /// Assigned in SetWindow and dereferenced without checks by navigation, description,
        /// retargeting and column-definition code.
        /// </summary>
        private ItemLayoutWindow _window;
        private BreadcrumbNavigationPane _breadcrumbNavigation;
        private ChildNodeNavigationPane _childNodeNavigation;
        /// <summary>
        /// Null means nothing is selected: DetailGrid is collapsed and ProcessEvent does nothing.
        /// </summary>
        private TargetItem _targetItem;

        /// <summary>
        /// The same block is taken by the guard in SetTargetItem and by BlockRun in ProcessEvent
        /// and both selector handlers.
        /// </summary>
        private readonly NonReentrantBlock _processEventBlock = new NonReentrantBlock();

        #endregion

        #region プロパティ

        internal ItemLayoutWindow ParentWindow => _window;

        internal CardViewNode ViewNode => _targetItem?.ViewNode;

        #endregion

        #region イベント

        /// <summary>
        /// Raised by ProcessEvent after the target's view node has been notified; the args carry
        /// the shouldLayout flag.
        /// </summary>
        public event EventHandler<NodePropertyEventArgs> PropertyChanged;

        #endregion

        #region パブリック メソッド

        public NodePropertyPane()
        {
            // Must come first, because the named XAML elements used below are created here.
            InitializeComponent();

            _propertyPanels =
            [
                ViewNodePanel,
                EditorElementPanel,
                GridColumnPanel,
                GridRowPanel,
            ];

            _viewNodePropertyParts =
            [
                GroupNamePart,
                ItemPlacementPart,
                SeparatorPart,
                SpanPart,
                PlacementConditionPart,
                LabelNamePart,
                LabelHorizontalAlignmentPart,
                CommonLabelColumnWidthPart,
                CommonEditorColumnWidthPart,
                MarginPart,
            ];

            _editorPropertyParts =
            [
                EditorWidthPart,
                EditorLineCountPart,
            ];

            _gridColumnPropertyParts =
            [
                LabelColumnWidthPart,
                EditorColumnWidthPart,
            ];

            // Removing the column definitions and each panel's Grid.Column puts all four panels in
            // a single column, so only visibility decides which one shows.
            DetailGrid.ColumnDefinitions.Clear();
            foreach (var propertyPanel in _propertyPanels)
            {
                propertyPanel.ClearValue(Grid.ColumnProperty);
            }

            // Walks DetailGrid and passes every ToggleButton and GroupBox to the shared setup
            // helpers.
            DetailGrid.TraverseElement<ToggleButton>(ControlUtility.SetupCheckBox);
            DetailGrid.TraverseElement<GroupBox>(ControlUtility.SetupGroupBox);

            // Label TextBlocks are collected from every part so they can all be given one common
            // width, which lines up the input controls beside them.
            var labelControls = new List<TextBlock>();
            foreach (var propertyPart in GetPropertyParts())
            {
                // Each part gets its back-reference to this pane before any label is collected
                // from it.
                propertyPart.ParentPane = this;
                propertyPart.GetLabelTextBlock(labelControls);
            }

            // The widest measured label sets the width for all labels, for example 60.3, 72.8 and
            // 48 give 72.8, plus 4 gives 76.8 for every label.
            var labelMaxWidth = 0d;
            foreach (var labelControl in labelControls)
            {
                var requiredWidth = GetRequiredWidth(labelControl);
                if (labelMaxWidth < requiredWidth)
                {
                    labelMaxWidth = requiredWidth;
                }
            }

            labelMaxWidth += 4;
            foreach (var labelControl in labelControls)
            {
                labelControl.Width = labelMaxWidth;
            }

            // Handlers are attached last, so nothing done during construction can trigger
            // retargeting.
            ColumnNumberComboEditor.SelectionChanged += ColumnNumberComboEditorSelectionChanged;
            RowNumberComboEditor.SelectionChanged += RowNumberComboEditorSelectionChanged;
        }

        /// <summary>
        /// Lazily yields the view-node parts, then the editor parts, then the grid column parts,
        /// always in that order.
        /// </summary>
        private IEnumerable<IPropertyPartBase> GetPropertyParts()
        {
            foreach (var part in _viewNodePropertyParts)
            {
                yield return part;
            }
            foreach (var part in _editorPropertyParts)
            {
                yield return part;
            }
            foreach (var part in _gridColumnPropertyParts)
            {
                yield return part;
            }
        }

        /// <summary>
        /// Returns 0 for null, so a missing label never raises the maximum. Otherwise it measures
        /// the text in the current culture, flow direction, font family and size at 1 pixel per
        /// DIP, and adds the left and right padding.
        /// </summary>
        private static double GetRequiredWidth(TextBlock textBlock)
        {
            if (textBlock == null)
            {
                return 0;
            }

            var margin = textBlock.Padding.Left + textBlock.Padding.Right;
            // The typeface is built from the family name alone, so the width is measured at the
            // default weight, style and stretch.
            var formattedText = new FormattedText(textBlock.Text,
                                                  System.Globalization.CultureInfo.CurrentCulture,
                                                  textBlock.FlowDirection,
                                                  new Typeface(textBlock.FontFamily.ToString()),
                                                  textBlock.FontSize,
                                                  textBlock.Foreground,
                                                  1d);
            return formattedText.Width + margin;
        }

        /// <summary>
        /// The window is also handed on to the child navigation pane, which needs it before any
        /// items are added.
        /// </summary>
        internal void SetWindow(ItemLayoutWindow window, BreadcrumbNavigationPane breadcrumbNavigation, ChildNodeNavigationPane childNodeNavigation)
        {
            _window = window;
            _breadcrumbNavigation = breadcrumbNavigation;
            _childNodeNavigation = childNodeNavigation;

            _childNodeNavigation.SetWindow(window);
        }

        /// <summary>
        /// Keeps the block's group, orientation and count and swaps in the selected index, then
        /// asks the window to retarget. For example, with Count 3, picking the second entry gives
        /// index 1. An index of -1, meaning no selection, is ignored.
        /// </summary>
        private void ColumnNumberComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
        {
            BlockRun(() =>
            {
                var columnNumber = ColumnNumberComboEditor.SelectedIndex;
                var gridHeaderBlock = _targetItem?.GridHeaderBlock;
                if (columnNumber >= 0 && gridHeaderBlock != null)
                {
                    var newGridHeaderBlock = new GridHeaderBlockInfo(gridHeaderBlock.CardItemGroup,
                                                                     gridHeaderBlock.IsHorizontal,
                                                                     columnNumber,
                                                                     gridHeaderBlock.Count);
                    var newItem = TargetItem.GetTargetItem(ViewNode, newGridHeaderBlock);
                    _window.UpdateTarget(newItem);
                }
            });
        }

        /// <summary>
        /// Same as the column selector, but the selected row index becomes the block index.
        /// </summary>
        private void RowNumberComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
        {
            BlockRun(() =>
            {
                var rowNumber = RowNumberComboEditor.SelectedIndex;
                var gridHeaderBlock = _targetItem?.GridHeaderBlock;
                if (rowNumber >= 0 && gridHeaderBlock != null)
                {
                    var newGridHeaderBlock = new GridHeaderBlockInfo(gridHeaderBlock.CardItemGroup,
                                                                     gridHeaderBlock.IsHorizontal,
                                                                     rowNumber,
                                                                     gridHeaderBlock.Count);
                    var newItem = TargetItem.GetTargetItem(ViewNode, newGridHeaderBlock);
                    _window.UpdateTarget(newItem);
                }
            });
        }

        /// <summary>
        /// Write-back entry point: copies control values into the model for the current target and
        /// then notifies listeners; shouldLayout only travels in the event args.
        /// </summary>
        internal void ProcessEvent(bool shouldLayout = true)
        {
            BlockRun(() =>
            {
                if (_targetItem != null)
                {
                    UpdateTargetItem(_targetItem);
                    InvokePropertyChanged(shouldLayout);
                }
            });
        }

        internal void BlockRun(Action action) => _processEventBlock.Run(action);

        private void InvokePropertyChanged(bool shouldLayout)
        {
            // The view node's own notification runs before the pane's subscribers are told.
            _targetItem?.ViewNode?.InvokePropertyChanged();
            PropertyChanged?.Invoke(this, new NodePropertyEventArgs(shouldLayout));
        }

        /// <summary>
        /// Mirrors the branching in SetTargetItemInternal. Vertical grid blocks write nothing, and
        /// grid column changes do not call UpdateControl on the view node.
        /// </summary>
        private void UpdateTargetItem(TargetItem targetItem)
        {
            if (targetItem.IsEditorElement)
            {
                UpdateEditorElementProperties(targetItem);
                targetItem.ViewNode?.UpdateControl();
            }
            else
            {
                if (targetItem.GridHeaderBlock != null)
                {
                    if (targetItem.GridHeaderBlock.IsHorizontal)
                    {
                        UpdateGridColumnProperties(targetItem);
                    }
                }
                else
                {
                    UpdateViewNodeProperties(targetItem);
                    targetItem.ViewNode?.UpdateControl();
                }
            }
        }

        internal void SetTargetItem(TargetItem targetItem)
        {
            // The using declaration keeps the guard held until all panels and navigation have been
            // filled.
            using var guard = _processEventBlock.Guard();
            SetTargetItemInternal(targetItem);
        }

        private void SetTargetItemInternal(TargetItem targetItem)
        {
            // Stored first so that anything reading ViewNode while the panes fill already sees the
            // new target. Navigation and description are cleared even when the target is null.
            _targetItem = targetItem;

            SetBreadcrumbNavigation(targetItem);
            SetDescription(targetItem);
            SetChildNodeNavigation(targetItem);

            if (targetItem == null)
            {
                DetailGrid.Visibility = Visibility.Collapsed;
                return;
            }

            DetailGrid.Visibility = Visibility.Visible;
            foreach (var propertyPanel in _propertyPanels)
            {
                propertyPanel.Visibility = Visibility.Collapsed;
            }

            if (targetItem.IsEditorElement)
            {
                EditorElementPanel.Visibility = Visibility.Visible;
                UpdateEditorElementPane(targetItem);
            }
            else
            {
                if (targetItem.GridHeaderBlock != null)
                {
                    if (targetItem.GridHeaderBlock.IsHorizontal)
                    {
                        GridColumnPanel.Visibility = Visibility.Visible;
                        // Assumes a grid header target always has a view node; the note is shown
                        // only when the column count is automatic.
                        GridColumnMessagePane.Visibility = targetItem.ViewNode!.IsColumnCountAuto ? Visibility.Visible : Visibility.Collapsed;
                        UpdateGridColumnPane(targetItem);
                    }
                    else
                    {
                        GridRowPanel.Visibility = Visibility.Visible;
                        UpdateGridRowPane(targetItem);
                    }
                }
                else
                {
                    ViewNodePanel.Visibility = Visibility.Visible;
                    UpdateViewNodePane(targetItem);
                }
            }
        }

        private void SetDescription(TargetItem targetItem)
        {
            DescriptionTextBlock.Visibility = Visibility.Collapsed;
            // With a null target this compares null with DefaultViewNode, so the description is
            // shown only when the target's node is the default node.
            if (targetItem?.ViewNode == _window.DefaultViewNode)
            {
                DescriptionTextBlock.Text = "DB内で共通の値 (全カードに影響)";
                DescriptionTextBlock.FontWeight = FontWeights.Bold;
                DescriptionTextBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds the path as the default node, then the node's ancestor chain from its topmost
        /// parent down to the node, then an optional editor, column or row entry.
        /// </summary>
        private void SetBreadcrumbNavigation(TargetItem targetItem)
        {
            _breadcrumbNavigation.ClearItem();

            var viewNode = targetItem?.ViewNode;
            if (viewNode == null)
            {
                return;
            }

            AddBreadcrumbItemOne(_window.DefaultViewNode);

            // Selecting the default node leaves a single breadcrumb entry.
            if (viewNode == _window.DefaultViewNode)
            {
                return;
            }

            AddBreadcrumbItemPart(targetItem.ViewNode);

            if (targetItem.IsEditorElement)
            {
                AddBreadcrumbItemOne(targetItem.ViewNode, EditorNodeName, targetItem.IsEditorElement);
            }

            if (targetItem.GridHeaderBlock != null)
            {
                // The orientation picks the column or row title; the block itself is attached as
                // the entry's option object.
                var editorName = targetItem.GridHeaderBlock.IsHorizontal ? "列" : "行";
                AddBreadcrumbItemOne(targetItem.ViewNode!, editorName, targetItem.GridHeaderBlock);
            }
        }

        /// <summary>
        /// Recurses before adding, so outer ancestors are listed before the node itself.
        /// </summary>
        private void AddBreadcrumbItemPart(CardViewNode viewNode)
        {
            if (viewNode.Parent != null)
            {
                AddBreadcrumbItemPart(viewNode.Parent);
            }

            AddBreadcrumbItemOne(viewNode);
        }

        private void AddBreadcrumbItemOne(CardViewNode viewNode, string title = null, object optionObject = null)
        {
            var breadcrumbItem = new BreadcrumbItem(viewNode, title, optionObject);
            _breadcrumbNavigation.AddItem(breadcrumbItem, BreadcrumbItemSelected);
        }

        /// <summary>
        /// Any breadcrumb retargets to its view node with no grid header block; the entry's option
        /// object is not passed on.
        /// </summary>
        private void BreadcrumbItemSelected(BreadcrumbItem item)
        {
            var targetItem = TargetItem.GetTargetItem(item.ViewNode, (GridHeaderBlockInfo)null);
            _window.UpdateTarget(targetItem);
        }

        /// <summary>
        /// DbCommon offers the root node; Root offers only its Group-type children; Item offers an
        /// editor entry when its card item has an editor element and it is not already targeted;
        /// Group offers nothing; any other node type throws.
        /// </summary>
        private void SetChildNodeNavigation(TargetItem targetItem)
        {
            _childNodeNavigation.ClearItem();

            var viewNode = targetItem?.ViewNode;
            if (viewNode == null)
            {
                return;
            }

            switch (viewNode.NodeType)
            {
                case NodeType.DbCommon:
                    _childNodeNavigation.AddItem(_window.RootViewNode);
                    break;
                case NodeType.Root:
                    {
                        var groupNodes = _window.RootViewNode.Children;
                        if (groupNodes != null)
                        {
                            foreach (var groupNode in groupNodes)
                            {
                                if (groupNode.NodeType == NodeType.Group)
                                {
                                    _childNodeNavigation.AddItem(groupNode);
                                }
                            }
                        }
                    }
                    break;
                case NodeType.Item:
                    {
                        if (viewNode.CardItem?.EditorElement != null && !targetItem.IsEditorElement)
                        {
                            var newItem = TargetItem.GetTargetItem(viewNode, true);
                            _childNodeNavigation.AddItem(EditorNodeName, newItem);
                        }
                    }
                    break;
                case NodeType.Group:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void UpdateViewNodePane(TargetItem targetItem)
        {
            var viewNode = targetItem.ViewNode;
            var cardItem = targetItem.CardItem;

            // Pushes the view node's values into every view-node part.
            foreach (var part in _viewNodePropertyParts)
            {
                part.UpdateControl(viewNode);
            }
        }

        private void UpdateViewNodeProperties(TargetItem targetItem)
        {
            var viewNode = targetItem.ViewNode;
            var cardItem = targetItem.CardItem;

            // Copies every view-node part's control value back into the view node.
            foreach (var part in _viewNodePropertyParts)
            {
                part.UpdateViewNodeProperty(viewNode);
            }
        }

        private void UpdateEditorElementPane(TargetItem targetItem)
        {
            var editorElement = targetItem.CardItem as CardItem;
            // Filling and writing back build the same EditorParam from the card item, so both
            // sides work on the same element.
            var param = new EditorParam(editorElement);

            foreach (var part in _editorPropertyParts)
            {
                part.UpdateControl(param);
            }
        }

        private void UpdateEditorElementProperties(TargetItem targetItem)
        {
            var editorElement = targetItem.CardItem as CardItem;
            var param = new EditorParam(editorElement);

            foreach (var part in _editorPropertyParts)
            {
                part.UpdateEditorProperty(param);
            }
        }

        private void UpdateGridColumnPane(TargetItem targetItem)
        {
            var viewNode = targetItem.ViewNode;
            var gridHeaderBlock = targetItem.GridHeaderBlock;

            // Labels are 1-based and values are 0-based: with Count 3 the items have values 0, 1
            // and 2, shown as the first, second and third column.
            ComboEditorItem<int> GetComboItem(int index) => new ComboEditorItem<int>(index, $"{index + 1}列目");

            var columnCount = gridHeaderBlock.Count;
            ColumnNumberComboEditor.ItemsSource = Enumerable.Range(0, columnCount).Select(GetComboItem);
            // Set while SetTargetItem holds the guard, so the resulting selection change runs
            // through the same block.
            ColumnNumberComboEditor.SelectedIndex = gridHeaderBlock.Index;

            var columnDefinition = GetGridColumnDefinition(gridHeaderBlock);
            foreach (var part in _gridColumnPropertyParts)
            {
                part.UpdateControl(viewNode, columnDefinition);
            }
        }

        private void UpdateGridRowPane(TargetItem targetItem)
        {
            var viewNode = targetItem.ViewNode;
            var gridHeaderBlock = targetItem.GridHeaderBlock;

            // The row selector is filled like the column one, but no property parts follow.
            ComboEditorItem<int> GetComboItem(int index) => new ComboEditorItem<int>(index, $"{index + 1}行目");

            var rowCount = gridHeaderBlock.Count;
            RowNumberComboEditor.ItemsSource = Enumerable.Range(0, rowCount).Select(GetComboItem);
            RowNumberComboEditor.SelectedIndex = gridHeaderBlock.Index;
        }

        private void UpdateGridColumnProperties(TargetItem targetItem)
        {
            var viewNode = targetItem.ViewNode;
            var gridHeaderBlock = targetItem.GridHeaderBlock;

            var columnDefinition = GetGridColumnDefinition(gridHeaderBlock);
            foreach (var part in _gridColumnPropertyParts)
            {
                part.UpdateColumnProperty(viewNode, columnDefinition);
            }
        }

        private GridColumnDefinition GetGridColumnDefinition(GridHeaderBlockInfo gridHeaderBlock)
        {
            // Resolved with the window's CommonProperty in both the fill and the write-back paths,
            // so both work on the same column definition.
            return gridHeaderBlock.GetColumnDefinition(_window.CommonProperty);
        }

        /// <summary>
        /// Opens the owning group's properties in the window and activates the placement-type
        /// selector.
        /// </summary>
        private void GridColumnItemPlacementTypeHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            var cardItemGroup = ViewNode?.GetCardItemGroup();
            _window.ActivateGroupProperty(cardItemGroup, ItemPlacementPart.ItemPlacementTypeComboEditor);
        }

        /// <summary>
        /// Same as the placement link, but it activates the automatic logical column count option.
        /// </summary>
        private void GridColumnLogicalColumnCountHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            var cardItemGroup = ViewNode?.GetCardItemGroup();
            _window.ActivateGroupProperty(cardItemGroup, ItemPlacementPart.LogicalColumnCountAutoRadioButton);
        }
        #endregion
    }


}
