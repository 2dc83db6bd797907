/*
 * Property panel that edits a view node's placement condition through a combo box of
 * ItemPlacementCondition values. UpdateControl loads the node's layout property into the combo and
 * hides the panel when the node has none. UpdateViewNodeProperty writes the selection back. Each
 * selection change asks the parent pane to process the event with layout.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Editors;
using Main.Card.Item;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties;

/// <summary>
///     CardViewNode の配置条件の設定を保持するパネルです。
/// </summary>
public partial class PlacementConditionPart : IViewNodePropertyPart
{
    public NodePropertyPane ParentPane { get; set; }

    /// <summary>
    ///     ラベルと連結しているテキストブロックを取得します。
    /// </summary>
    /// <param name="list"></param>
    public void GetLabelTextBlock(IList<TextBlock> list)
    {
        // このクラスはアイテムを配置する機能に供するためにあるものであり、ヘッダーとは連結しない。
    }

    /// <summary>
    ///     パーツの値が編集されて、それによってレイアウトに影響を与える場合はこのメソッドを実行します。
    /// </summary>
    /// <param name="shouldLayout"></param>
    private void ProcessEvent(bool shouldLayout = true)
    {
        ParentPane.ProcessEvent(shouldLayout);
    }


    /// <summary>
    /// Set by UpdateControl and read only by the help link action.
    /// </summary>
    private CardItemGroup _itemGroup;

    public PlacementConditionPart()
    {
        InitializeComponent();

        // Opens the group property of the group last loaded by UpdateControl, targeting the parent
        // pane's placement type combo. Before the first UpdateControl call the group passed is
        // null.
        this.FlowTypeHelpLink.SetAction(() =>
        {
            this.ParentPane.ParentWindow.ActivateGroupProperty(_itemGroup, this.ParentPane.ItemPlacementPart.ItemPlacementTypeComboEditor);
        });

        ControlUtility.SetupTextBlock(this.HeaderTextBlock);
        ControlUtility.SetupSelectComboEditor(this.ConditionComboEditor, null, null);
        this.ConditionComboEditor.ItemsSource = ComboEditorItem<ItemPlacementCondition>.GetEnumItems();
        this.ConditionComboEditor.SelectionChanged += (_, _) => { this.ProcessEvent(); };
    }

    public void UpdateControl(CardViewNode viewNode)
    {
        this._itemGroup = viewNode.GetCardItemGroup();

        var property = viewNode.GetProperty<ILayoutProperty>();
        if (property != null)
        {
            this.ConditionComboEditor.SelectedValue = property.PlacementCondition;
            // The stored condition is always shown, but it can only be edited when the node uses
            // Flow placement.
            this.ConditionComboEditor.IsEnabled = viewNode.PlacementType == ItemPlacementType.Flow;
            this.Visibility = Visibility.Visible;
        }
        else
        {
            this.ConditionComboEditor.SelectedValue = ItemPlacementCondition.None;
            this.Visibility = Visibility.Collapsed;
        }
    }

    public void UpdateViewNodeProperty(CardViewNode viewNode)
    {
        var property = viewNode.GetProperty<ILayoutProperty>();
        if (property != null)
        {
            // Falls back to None when nothing is selected or the selected value is not an
            // ItemPlacementCondition.
            property.PlacementCondition = this.ConditionComboEditor.SelectedValue as ItemPlacementCondition? ?? ItemPlacementCondition.None;
        }
    }
}
