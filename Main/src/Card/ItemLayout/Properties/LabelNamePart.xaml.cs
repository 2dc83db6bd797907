/*
 * Edits a view node's label name in a text box whose placeholder shows the item name. Typing
 * writes the text through without a relayout. The _isChanged flag is set when a write-back
 * actually alters the stored name, and it triggers one relayout when the box loses keyboard focus.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Main.Card.Item;

using UiSupporting.Behaviors;
using UiSupporting.UserControls;
#nullable enable

namespace Main.Card.ItemLayout.Properties
{
  public partial class LabelNamePart : UserControl, IViewNodePropertyPart, IPropertyPartBase
  {
    public NodePropertyPane? ParentPane { get; set; }
    /// <summary>
    /// Set by UpdateViewNodeProperty on a real change; cleared on load and after the focus-loss
    /// relayout.
    /// </summary>
    bool _isChanged;

    public void GetLabelTextBlock(IList<TextBlock> list) => list.Add(LabelTextBlock0);

    void ProcessEvent(bool shouldLayout = true) => ParentPane!.ProcessEvent(shouldLayout);

    public LabelNamePart()
    {
      InitializeComponent();

      UiSupporting.UiUtilities.ControlUtility.SetupTextBlock(LabelTextBlock0);
      NameHelpLink.SetHelp("省略時はフィールド名になります。");

      NameTextBox.TextChanged += (a, b) => ProcessEvent(false);
      NameTextBox.LostKeyboardFocus += (a, b) =>
      {
        if (_isChanged)
        {
          _isChanged = false;
          ProcessEvent(true);
        }
      };
    }

    public void UpdateControl(CardViewNode viewNode)
    {
      _isChanged = false;
      var property = viewNode.GetProperty<ILabelNameProperty>();
      if (property != null)
      {
        // A null stored name shows as an empty box, so the item name appears as the placeholder.
        NameTextBox.Text = property.LabelName ?? "";
        PlaceHolderBehavior.SetPlaceHolderText(NameTextBox, viewNode.CardItem?.ItemName ?? "");
        this.Visibility = Visibility.Visible;
      }
      else
      {
        NameTextBox.Text = "";
        this.Visibility = Visibility.Collapsed;
      }
    }

    public void UpdateViewNodeProperty(CardViewNode viewNode)
    {
      var property = viewNode.GetProperty<ILabelNameProperty>();
      if (property != null)
      {
        // Compared before the assignment so that only an actual difference schedules the relayout.
        if(property.LabelName != NameTextBox.Text)
        {
          _isChanged = true;
        }
        property.LabelName = NameTextBox.Text;
        (viewNode.CardItem as CardItem)?.UpdateLabelName();
      }
    }
  }
}
