/*
 * Shows and edits the title of a group node in the property pane. UpdateControl copies the title
 * into the text box and collapses the part for other node types, and UpdateViewNodeProperty writes
 * the edited text back.
 */
using DataStructure;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Main.Card.ItemLayout.Properties;

/// <summary>
/// Interaction logic for GroupNamePart.xaml
/// </summary>
public partial class GroupNamePart : UserControl, IViewNodePropertyPart, IPropertyPartBase
{
    public NodePropertyPane ParentPane { get; set; }

    public void GetLabelTextBlock(IList<TextBlock> list)
    {
        list.Add(LabelTextBlock0);
    }

    void ProcessEvent(bool shouldLayout = true)
    {
        ParentPane.ProcessEvent(shouldLayout);
    }

    public GroupNamePart()
    {
        InitializeComponent();

        NameTextBox.TextChanged += (a, b) =>
        {
            // Passes false so each keystroke notifies the pane without asking it to re-layout.
            ProcessEvent(false);
        };
    }

    public void UpdateControl(CardViewNode viewNode)
    {
        if (viewNode.NodeType is NodeType.Group)
        {
            // A missing group or title shows as empty text.
            NameTextBox.Text = viewNode.CardItemGroup?.Title ?? string.Empty;
            Visibility = Visibility.Visible;
        }
        else
        {
            NameTextBox.Text = string.Empty;
            Visibility = Visibility.Collapsed;
        }
    }

    public void UpdateViewNodeProperty(CardViewNode viewNode)
    {
        if (viewNode.NodeType is NodeType.Group)
        {
            // Non-group nodes are left unchanged, matching the collapsed state UpdateControl gives
            // them.
            viewNode.CardItemGroup.Title = NameTextBox.Text;
        }
    }


    /// <summary>
    /// Routes the interface's Background to the control's own Background.
    /// </summary>
    Brush IPropertyPartBase.Background { get => Background; set => Background = value; }
}
