/*
 * Edits the width of a card item's editor element, which is either a fixed number or "whole"
 * (stored as NaN). Control changes call ProcessEvent(false), so no layout pass is requested.
 * UpdateEditorProperty stores the width and then calls Rearranged on the card item.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Main.Card.Item;
using UiSupporting;

namespace Main.Card.ItemLayout.Properties;

public partial class EditorWidthPart : IEditorPropertyPart
{
    /// <summary>
    /// This sentinel marks unusable text; it is separate from NaN, which already means "whole".
    /// </summary>
    private const double ErrorDouble = double.PositiveInfinity;
    public NodePropertyPane ParentPane { get; set; }

    public void GetLabelTextBlock(IList<TextBlock> list)
    {
        list.Add(LabelTextBlock0);
    }

    private void ProcessEvent(bool shouldLayout = true)
    {
        ParentPane.ProcessEvent(shouldLayout);
    }

    public EditorWidthPart()
    {
        InitializeComponent();

        EditorWidthValueRadioButton.Checked += (_, _) => ProcessEvent(false);
        EditorWidthWholeRadioButton.Checked += (_, _) => ProcessEvent(false);
        EditorWidthTextBox.TextChanged += (_, _) =>
        {
            ParentPane.BlockRun(() => EditorWidthValueRadioButton.IsChecked = true);
            ProcessEvent(false);
        };
    }

    public void UpdateControl(EditorParam param)
    {
        var width = param.CardItem.GetEditorElementSettingWidth();
        var isWhole = double.IsNaN(width);
        EditorWidthValueRadioButton.IsChecked = !isWhole;
        EditorWidthWholeRadioButton.IsChecked = isWhole;
        // For a whole-width setting, the text box shows the element's current ActualWidth instead.
        var value = double.IsNaN(width) ? param.EditorElement.ActualWidth : width;
        EditorWidthTextBox.Text = $"{value}";
    }

    public void UpdateEditorProperty(EditorParam param)
    {
        var width = this.GetEditorElementWidth();
        // An infinite result, such as ErrorDouble, leaves the stored width and the arrangement
        // unchanged.
        if (!double.IsInfinity(width))
        {
            param.CardItem.SetEditorElementSettingWidth(width);
            param.CardItem.Rearranged();
        }
    }

    private double GetEditorElementWidth()
    {
        if (EditorWidthWholeRadioButton.IsChecked == true)
        {
            return double.NaN;
        }

        // Valueにチェック
        var width = EditorWidthTextBox.GetDoubleValue();
        // A NaN from the text box becomes ErrorDouble, so it cannot be mistaken for "whole".
        return !double.IsNaN(width) ? width : ErrorDouble;
    }

    /// <summary>
    /// Moves the property window to the span part's column span combo for the same view node.
    /// </summary>
    private void ColumnCountHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        ParentPane.ParentWindow.ActivateNodeProperty(ParentPane.ViewNode, ParentPane.SpanPart.ColumnSpanCountComboEditor);
    }
}
