/*
 * Edits the editor line count of a card item, but only when its field's actual type is LongText or
 * its row span is variable; otherwise the part is hidden. The "normal" radio means an explicit
 * count from the combo editor, stored in EditorLineCount. The "special" radio stores null, and its
 * label reads as following the row span or, for long text, stretching. When the user edits the
 * combo text, the normal radio is selected.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Main.Card.Item;

namespace Main.Card.ItemLayout.Properties;

public partial class EditorLineCountPart : IEditorPropertyPart
{
    public NodePropertyPane ParentPane { get; set; }

    public void GetLabelTextBlock(IList<TextBlock> list)
    {
        list.Add(LabelTextBlock0);
    }

    private void ProcessEvent(bool shouldLayout = true)
    {
        ParentPane.ProcessEvent(shouldLayout);
    }

    public EditorLineCountPart()
    {
        InitializeComponent();

        // Configures the combo as an integer editor with the arguments 1 and 20.
        LineCountComboEditor.SetupIntEditComboEditor(1, 20);
        NormalCountRadioButton.Checked += (_, _) => ProcessEvent();
        SpecialCountRadioButton.Checked += (_, _) => ProcessEvent();
        LineCountComboEditor.TextChanged += (_, _) =>
        {
            // A text change made while the keyboard focus is outside the combo, as when
            // SetControlValue fills it, neither switches the radio nor raises an event.
            if (!LineCountComboEditor.IsKeyboardFocusWithin)
            {
                // プログラム側で設定したものではない操作で変更された場合、
                // ラジオボタンを変更する。
                return;
            }

            // The radio is set inside ParentPane.BlockRun, and ProcessEvent then runs once for the
            // edit.
            ParentPane.BlockRun(() => NormalCountRadioButton.IsChecked = true);
            ProcessEvent();
        };
    }

    private static bool IsLongText(EditorParam param)
    {
        return param.CardItem.Field.GetActualDataType() is DataStructure.DataType.LongText;
    }

    private static bool IsRowSpanVariable(EditorParam param)
    {
        return param.CardItem.CardItemProperty.IsRowSpanVariable;
    }

    /// <summary>
    /// The LongText check comes before the row-span check, so a long-text item always gets the
    /// long-text labels and info grid.
    /// </summary>
    public void UpdateControl(EditorParam param)
    {
        if (IsLongText(param))
        {
            this.SetControlValue(param.CardItem, true);
            LongTextInfoGrid.Visibility = Visibility.Visible;
            this.Visibility = Visibility.Visible;
            return;
        }
        if (IsRowSpanVariable(param))
        {
            this.SetControlValue(param.CardItem, false);
            LongTextInfoGrid.Visibility = Visibility.Collapsed;
            this.Visibility = Visibility.Visible;
            return;
        }

        // The hidden state resets the combo to 1 and selects the special radio.
        LineCountComboEditor.SelectedValue = 1;
        SpecialCountRadioButton.IsChecked = true;
        Visibility = Visibility.Collapsed;
    }

    private void SetControlValue(CardItem cardItem , bool isLongText)

    {
        // Takes the row span from the layouter. If it is not positive, it falls back to
        // cardItem.SettingRowSpan(), after the assert in debug builds.
        var rowSpan = ParentPane.ParentWindow.Layouter.GetGridInfo(cardItem).RowSpan;
        Debug.Assert(rowSpan > 0, "RowSpan is not set yet.");
        if (rowSpan <= 0)
        {
            rowSpan = cardItem.SettingRowSpan();
        }

        NormalCountRadioButton.Content = isLongText ? "固定" : "指定";
        // For a row span of 3, the label reads "マス数と同じ (=3)".
        SpecialCountRadioButton.Content = isLongText ? "可能な限り伸張" : $"マス数と同じ (={rowSpan})";
        var lineCountPropertyValue = cardItem.CardItemProperty.EditorLineCount;
        // A stored count selects the normal radio. Otherwise the combo shows the row span, with
        // the special radio selected.
        if (lineCountPropertyValue is not null)
        {
            LineCountComboEditor.SetIntValue(lineCountPropertyValue.Value);
        
            NormalCountRadioButton.IsChecked = true;
        }
        else
        {
            LineCountComboEditor.SetIntValue(rowSpan);

            SpecialCountRadioButton.IsChecked = true;
        }
    }

    public void UpdateEditorProperty(EditorParam param)
    {
        // Uses the same condition that hides the part in UpdateControl, so hidden items are never
        // written.
        if (!IsLongText(param) && !IsRowSpanVariable(param)) return;

        var cardItemProperty = param.CardItem.CardItemProperty;
        if (SpecialCountRadioButton.IsChecked == true)
        {
            cardItemProperty.EditorLineCount = null;
        }
        else
        {
            var intValue = LineCountComboEditor.GetIntValue();
            // If the combo text gives no integer, the previous EditorLineCount is kept.
            if (intValue is not null)
            {
                cardItemProperty.EditorLineCount = intValue.Value;
            }
        }
    }
}
