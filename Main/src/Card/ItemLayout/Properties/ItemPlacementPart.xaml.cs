/*
 * Shows and edits how a card view node places its items: the placement type, the logical column
 * count (automatic or a fixed number) and the placement order. UpdateControl copies the node's
 * IItemPlacementProperty into the controls, or clears and collapses the part when the node has
 * none. UpdateViewNodeProperty copies the control values back to the node. User edits reach
 * ParentPane.ProcessEvent through the handlers wired in the constructor. The placement order can
 * only be edited when the property is a CardCommonProperty; otherwise it shows Custom, is disabled
 * and is never written back.
 */
using Main.Card.Item;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// ItemPlacementPart.xaml の相互作用ロジック
    /// </summary>
    public partial class ItemPlacementPart : UserControl, IViewNodePropertyPart
    {
        public NodePropertyPane ParentPane { get; set; }

        #region これはおまじないなのだ

        /// <summary>
        /// Hands the part's one label text block to the caller's list.
        /// </summary>
        public void GetLabelTextBlock(IList<TextBlock> list)
        {
            list.Add(LabelTextBlock0);
        }

        /// <summary>
        /// Every handler in this part uses the default shouldLayout of true.
        /// </summary>
        private void ProcessEvent(bool shouldLayout = true)
        {
            ParentPane.ProcessEvent(shouldLayout);
        }

        #endregion

        public ItemPlacementPart()
        {
            InitializeComponent();

            ControlUtility.SetupSelectComboEditor(ItemPlacementTypeComboEditor);

            // Both selector combos list the values of their enum, so SelectedValue holds an enum
            // value or null.
            ItemPlacementTypeComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(ItemPlacementType));

            ControlUtility.SetupTextBlock(LogicalColumnCountTextBlock);

            // Holds the fixed column count, which UpdateViewNodeProperty stores only when the
            // number radio button is checked.
            LogicalColumnCountNumberComboEditor.SetupIntEditComboEditor(1, 20);

            ControlUtility.SetupTextBlock(ItemPlacementOrderLabelTextBlock);

            ControlUtility.SetupSelectComboEditor(ItemPlacementOrderComboEditor);

            ItemPlacementOrderComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(ItemPlacementOrder));


            // The message visibility is refreshed before the pane is notified, so it matches the
            // new type.
            ItemPlacementTypeComboEditor.SelectionChanged += (a, b) =>
            {
                UpdateControlsEnabled();
                ProcessEvent();
            };

            // Runs once for the empty starting selection: null is not Fix, so the fix message
            // starts collapsed.
            UpdateControlsEnabled();

            // Only Checked is handled on the two radio buttons; Unchecked is not.
            LogicalColumnCountAutoRadioButton.Checked += (a, b) => ProcessEvent();

            LogicalColumnCountNumberRadioButton.Checked += (a, b) => ProcessEvent();

            LogicalColumnCountNumberComboEditor.TextChanged += (a, b) =>
            {
                // Only changes made while the editor holds keyboard focus count as user edits.
                // Other changes, such as SetIntValue in UpdateControl, must not switch the mode or
                // notify the pane.
                if (LogicalColumnCountNumberComboEditor.IsKeyboardFocusWithin == false)
                {
                    return;
                }

                // Typing a number implies fixed mode, so the number radio button is checked inside
                // ParentPane.BlockRun, and ProcessEvent is then called once.
                ParentPane.BlockRun(() =>
                {
                    LogicalColumnCountNumberRadioButton.IsChecked = true;
                });
                ProcessEvent();
            };

            ItemPlacementOrderComboEditor.SelectionChanged += (a, b) =>
            {
                ProcessEvent();
            };
        }


        private void UpdateControlsEnabled()
        {
            // The as-cast gives null when nothing is selected.
            var selectedItemPlacementType = ItemPlacementTypeComboEditor.SelectedValue as ItemPlacementType?;

            // A null selection counts as not Fix, so the message stays hidden until Fix is chosen.
            var packed = (selectedItemPlacementType != ItemPlacementType.Fix);

            FixPlacementMessagePane.Visibility = (packed) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void UpdateControl(CardViewNode viewNode)
        {
            var property = viewNode.GetProperty<IItemPlacementProperty>();

            if (property != null)
            {
                // The group message is shown only for nodes that have a group.
                GroupMessagePane.Visibility = (viewNode.HasGroup()) ?
                   Visibility.Visible : Visibility.Collapsed;



                ItemPlacementTypeComboEditor.SelectedValue = property.PlacementType;

                // A request of 1 or more is an explicit count. Anything lower, such as the -1
                // written by UpdateViewNodeProperty, means automatic.
                if (property.LogicalColumnCountRequest >= 1)
                {
                    LogicalColumnCountNumberComboEditor.SetIntValue(property.LogicalColumnCountRequest);
                    LogicalColumnCountNumberRadioButton.IsChecked = true;
                }
                else
                {
                    var l = viewNode.CardItemManager.Layouter;
                    var g = viewNode.CardItemGroup;
                    // In automatic mode the editor shows the layouter's current result for the
                    // group, or 1 when it returns null. With a result of 3, the editor shows 3 and
                    // Auto is checked.
                    int autoCount = l.GetLogicalColumnCountResult(g) ?? 1;
                    LogicalColumnCountNumberComboEditor.SetIntValue(autoCount);
                    LogicalColumnCountAutoRadioButton.IsChecked = true;
                }


                // Only a CardCommonProperty carries a placement order.
                var commonProperty = property as CardCommonProperty;
                if (commonProperty != null)
                {
                    ItemPlacementOrderComboEditor.SelectedValue = commonProperty.PlacementOrder;
                    ItemPlacementOrderComboEditor.IsEnabled = true;
                }
                else
                {
                    ItemPlacementOrderComboEditor.SelectedValue = ItemPlacementOrder.Custom;
                    ItemPlacementOrderComboEditor.IsEnabled = false;
                }

                Visibility = Visibility.Visible;
            }
            else
            {
                // Reset so no values from a previously shown node remain while the part is hidden.
                ItemPlacementTypeComboEditor.SelectedValue = null;

                LogicalColumnCountAutoRadioButton.IsChecked = true;
                LogicalColumnCountNumberComboEditor.SelectedValue = null;

                ItemPlacementOrderComboEditor.SelectedValue = null;

                Visibility = Visibility.Collapsed;
            }
        }

        public void UpdateViewNodeProperty(CardViewNode viewNode)
        {
            var property = viewNode.GetProperty<IItemPlacementProperty>();
            if (property != null)
            {
                var selectedValue = ItemPlacementTypeComboEditor.SelectedValue;
                // A null selection leaves the stored placement type unchanged.
                if (selectedValue is ItemPlacementType)
                {
                    var v = (ItemPlacementType)selectedValue;
                    property.PlacementType = v;
                }

                if (LogicalColumnCountAutoRadioButton.IsChecked.GetValueOrDefault())
                {
                    // -1 marks automatic, matching the >= 1 test in UpdateControl.
                    property.LogicalColumnCountRequest = -1;
                }
                else
                {
                    var v1 = LogicalColumnCountNumberComboEditor.GetIntValue();
                    // If the editor yields no integer, the previous request is kept.
                    if (v1.HasValue)
                    {
                        property.LogicalColumnCountRequest = v1.Value;
                    }
                }


                var commonProperty = property as CardCommonProperty;
                if (commonProperty != null)
                {
                    selectedValue = ItemPlacementOrderComboEditor.SelectedValue;
                    if (selectedValue is ItemPlacementOrder)
                    {
                        var v = (ItemPlacementOrder)selectedValue;
                        commonProperty.PlacementOrder = v;
                    }
                }
            }
            else
            {
                // なにもしない
            }
        }
    }
}
