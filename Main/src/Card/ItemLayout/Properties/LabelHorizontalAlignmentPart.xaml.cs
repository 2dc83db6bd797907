/*
 * Edits a view node's label horizontal alignment through a combo box of enum values and an
 * inheritance check box. The pane calls UpdateControl to load a node and UpdateViewNodeProperty to
 * write the result back. A checked box stores null, so the value is inherited; otherwise the combo
 * selection is stored. Each change notifies the owning pane without asking for a relayout.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Infragistics.Controls.Editors;
using Main.Card.Item;
using static UiSupporting.UiUtilities.ControlUtility;
using static UiSupporting.UiUtilities.ItemCreator;
#nullable enable

namespace Main.Card.ItemLayout.Properties
{
  public partial class LabelHorizontalAlignmentPart : UserControl, IViewNodePropertyPart, IPropertyPartBase
  {
    public NodePropertyPane? ParentPane { get; set; }

    public void GetLabelTextBlock(IList<TextBlock> list) => list.Add(LabelTextBlock0);

    /// <summary>
    /// ParentPane must be set before any handler fires; the flag tells the pane whether to
    /// relayout.
    /// </summary>
    void ProcessEvent(bool shouldLayout = true) => ParentPane!.ProcessEvent(shouldLayout);

    public LabelHorizontalAlignmentPart()
    {
      InitializeComponent();

      ValueComboEditor.SetupSelectComboEditor(null, null);
      ValueComboEditor.ItemsSource = CreateItemsFromEnum(typeof(ItemHorizontalAlignment));

      ValueComboEditor.SelectionChanged += (a, b) => ProcessEvent(false);

      InheritanceCheckBox.Checked += (a, b) =>
      {
        ProcessEvent(false);
        // After checking, the combo is refilled with the alignment now resolved for the node, and
        // that assignment runs inside the pane's BlockRun.
        ParentPane!.BlockRun(() => ValueComboEditor.SelectedValue = GetLabelHorizontalAlignment(ParentPane.ViewNode));
      };
      InheritanceCheckBox.Unchecked += (a, b) => ProcessEvent(false);
    }

    public void UpdateControl(CardViewNode viewNode)
    {
      var property = viewNode.GetProperty<ILabelAlignmentProperty>();
      if (property != null)
      {
        ValueComboEditor.SelectedValue = GetLabelHorizontalAlignment(viewNode);
        // A stored value without a value means the node inherits, so the box is shown checked;
        // DbCommon nodes hide the box but keep its layout space.
        InheritanceCheckBox.IsChecked = !property.LabelHorizontalAlignment.HasValue;
        InheritanceCheckBox.Visibility = viewNode.NodeType == NodeType.DbCommon ? Visibility.Hidden : Visibility.Visible;
        this.Visibility = Visibility.Visible;
      }
      else
      {
        ValueComboEditor.SelectedItem = null;
        InheritanceCheckBox.IsChecked = false;
        this.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// The final argument is false only for DbCommon nodes, which have no inheritance box.
    /// </summary>
    static ItemHorizontalAlignment GetLabelHorizontalAlignment(CardViewNode viewNode)
      => viewNode.CardElement.GetLabelHorizontalAlignment(viewNode.CardItemManager, viewNode.NodeType != NodeType.DbCommon);

    public void UpdateViewNodeProperty(CardViewNode viewNode)
    {
      var property = viewNode.GetProperty<ILabelAlignmentProperty>();
      if (property != null)
      {
        property.LabelHorizontalAlignment = InheritanceCheckBox.IsChecked == true ? null : (ItemHorizontalAlignment?)ValueComboEditor.SelectedValue;
      }
    }
  }
}
