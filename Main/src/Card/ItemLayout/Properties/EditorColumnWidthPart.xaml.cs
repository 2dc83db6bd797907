/*
 * Shows and edits a column width setting (width, stretch flag and maximum width) for either a
 * GridColumnDefinition or the view node's IEditorColumnWidthProperty, with the definition taking
 * precedence whenever one is given. UpdateControl fills the controls from the chosen source, and
 * UpdateColumnProperty writes them back. When the inheritance check box is ticked, the stored data
 * is null. Every control change calls ParentPane.ProcessEvent with layout enabled.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Main.Card.Item;
using UiSupporting;

namespace Main.Card.ItemLayout.Properties;

public partial class EditorColumnWidthPart: IViewNodePropertyPart, IGridColumnPropertyPart
{
    public NodePropertyPane ParentPane { get; set; }

    public void GetLabelTextBlock(IList<TextBlock> list)
    {

    }

    private void ProcessEvent(bool shouldLayout = true)
    {
        ParentPane.ProcessEvent(shouldLayout);
    }

    public EditorColumnWidthPart()
    {
        InitializeComponent();

        // Each check box toggle and text edit asks the pane to process the change and lay out
        // again.
        InheritanceCheckBox.Checked += (_, _) => ProcessEvent();
        InheritanceCheckBox.Unchecked += (_, _) => ProcessEvent();

        ColumnWidthTextBox.TextChanged += (_, _) => ProcessEvent();
        StretchableCheckBox.Checked += (_, _) => ProcessEvent();
        StretchableCheckBox.Unchecked += (_, _) => ProcessEvent();
        MaxColumnWidthTextBox.TextChanged += (_, _) => ProcessEvent();
    }

    /// <summary>
    /// The single-argument entry points pass no column definition, so they work on the view node's
    /// property.
    /// </summary>
    public void UpdateControl(CardViewNode viewNode)
    {
        this.UpdateControl(viewNode, null);
    }

    public void UpdateViewNodeProperty(CardViewNode viewNode)
    {
        this.UpdateColumnProperty(viewNode, null);
    }

    public void UpdateControl(CardViewNode viewNode, GridColumnDefinition? definition)
    {
        var property = viewNode.GetProperty<IEditorColumnWidthProperty>();
        if (property is not null || definition is not null)
        {
            // The inheritance box is ticked exactly when the chosen source stores no data of its
            // own.
            InheritanceCheckBox.IsChecked = (definition is null ? property.EditorColumnWidthData : definition.EditorColumnWidthData) is null;
            InheritancePanel.Visibility = viewNode.NodeType is NodeType.DbCommon ? Visibility.Collapsed : Visibility.Visible;
            // The displayed values are the effective ones resolved from the definition, the node's
            // group and its manager, not only the locally stored data.
            var data = GetEditorColumnWidthData(viewNode, definition);
            ColumnWidthTextBox.Text = GetWidthText(data.Width);
            StretchableCheckBox.IsChecked = data.CanStretch;
            MaxColumnWidthTextBox.Text = GetWidthText(data.MaxWidth);
            Visibility = Visibility.Visible;
        }
        else
        {
            InheritanceCheckBox.IsChecked = false;
            ColumnWidthTextBox.Text = "";
            StretchableCheckBox.IsChecked = false;
            MaxColumnWidthTextBox.Text = "";
            Visibility = Visibility.Collapsed;
        }

    }

    private static EditorColumnWidthData GetEditorColumnWidthData(CardViewNode viewNode, GridColumnDefinition definition)
    {
        return GridColumnDefinition.GetEditorColumnWidthData(definition, viewNode.CardItemGroup, viewNode.CardItemManager, viewNode.NodeType is not NodeType.DbCommon);
    }

    /// <summary>
    /// Negative values and NaN both give an empty box, since !(value &gt;= 0) is true for NaN. For
    /// example, -1 gives "" and 120 gives "120".
    /// </summary>
    private static string GetWidthText(double value)
    {
        return !(value >= 0) ? string.Empty : value.ToString();
    }

    /// <summary>
    /// A definition wins over the node property. If both are null, nothing is written.
    /// </summary>
    public void UpdateColumnProperty(CardViewNode viewNode, GridColumnDefinition? definition)
    {
        var property = viewNode.GetProperty<IEditorColumnWidthProperty>();
        if (definition is not null)
        {
            var data = InheritanceCheckBox.IsChecked == true ? null : this.GetEditorColumnWidthData();

            definition.EditorColumnWidthData = data;
        }
        else if (property is not null)
        {
            if (InheritanceCheckBox.IsChecked != true)
            {
                property.EditorColumnWidthData = this.GetEditorColumnWidthData();
            }
            else
            {
                property.EditorColumnWidthData = null;
            }
        }
    }

    /// <summary>
    /// Reads the three controls directly; the GetDoubleValue results are passed on as they are.
    /// </summary>
    private EditorColumnWidthData GetEditorColumnWidthData()
    {
        if (InheritanceCheckBox.IsChecked == true)
        {
            return null;
        }

        var width = ColumnWidthTextBox.GetDoubleValue();
        var stretchable = StretchableCheckBox.IsChecked == true;
        var maxWidth = MaxColumnWidthTextBox.GetDoubleValue();
        return new EditorColumnWidthData(width, stretchable, maxWidth);
    }
}
