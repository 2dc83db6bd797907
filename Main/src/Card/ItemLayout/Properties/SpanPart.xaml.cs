/*
 * Edits a card view node's column and row span. Column span is either a count, picked from 1 to
 * 10, or "whole", which is stored as -1. UpdateControl loads the layout property into the
 * controls, disables the editors for spans that are not variable, and collapses the part when the
 * node has no layout property. UpdateViewNodeProperty writes back only the variable spans, and
 * only values that parse as integers. Every edit notifies the parent pane with layout requested.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// SpanPart.xaml の相互作用ロジック
    /// </summary>
    public partial class SpanPart : UserControl, IViewNodePropertyPart
    {
        public NodePropertyPane ParentPane { get; set; }

        public void GetLabelTextBlock(IList<TextBlock> list)
        {
            list.Add(LabelTextBlock0);
        }

        private void ProcessEvent(bool shouldLayout = true)
        {
            this.ParentPane.ProcessEvent(shouldLayout);
        }

        public SpanPart()
        {
            this.InitializeComponent();

            this.LabelTextBlock0.SetupTextBlock();
            this.LabelTextBlock1.SetupTextBlock();

            // Both editors accept counts from 1 to 10.
            this.ColumnSpanCountComboEditor.SetupIntEditComboEditor(1, 10);
            this.RowSpanCountComboEditor.SetupIntEditComboEditor(1, 10);

            this.ColumnSpanCountRadioButton.Checked += (a, b) => this.ProcessEvent(true);
            this.ColumnSpanWholeRadioButton.Checked += (a, b) => this.ProcessEvent(true);

            this.ColumnSpanCountComboEditor.TextChanged += (a, b) =>
            {
                // Text changes are ignored unless the editor has keyboard focus. Values set in
                // code while it lacks focus, such as SetIntValue in UpdateControl, therefore do
                // not call back into the pane.
                if (!this.ColumnSpanCountComboEditor.IsKeyboardFocusWithin)
                {
                    return;
                }

                // Typing a count switches the mode to Count. The switch runs inside the pane's
                // BlockRun, and ProcessEvent is then called once afterwards.
                this.ParentPane.BlockRun(() =>
                {
                    this.ColumnSpanCountRadioButton.IsChecked = true;
                });

                this.ProcessEvent(true);
            };

            this.RowSpanCountComboEditor.TextChanged += (a, b) =>
            {
                if (!this.RowSpanCountComboEditor.IsKeyboardFocusWithin)
                {
                    return;
                }

                this.ProcessEvent(true);
            };
        }

        public void UpdateControl(CardViewNode viewNode)
        {
            var prop = viewNode.GetProperty<Main.Card.Item.ILayoutProperty>();
            if (prop != null)
            {
                var cSpan = prop.ColumnSpan;
                // For example, ColumnSpan -1 checks Whole and shows 1 in the editor, while
                // ColumnSpan 3 checks Count and shows 3.
                bool isWhole = cSpan == -1;

                ColumnSpanCountRadioButton.IsChecked = !isWhole;
                ColumnSpanWholeRadioButton.IsChecked = isWhole;

                int cSpanVal = isWhole ? 1 : cSpan;

                ColumnSpanCountComboEditor.SetIntValue(cSpanVal);
                ColumnSpanCountComboEditor.IsEnabled = prop.IsColumnSpanVariable;

                // Only the row label follows its span's variability; the column label is left
                // enabled.
                LabelTextBlock1.IsEnabled = prop.IsRowSpanVariable;
                RowSpanCountComboEditor.SetIntValue(prop.RowSpan);
                RowSpanCountComboEditor.IsEnabled = prop.IsRowSpanVariable;
                this.Visibility = Visibility.Visible;
            }
            else
            {
                // Defaults are restored for the collapsed state: Count mode, with both spans at 1.
                ColumnSpanCountRadioButton.IsChecked = true;
                ColumnSpanWholeRadioButton.IsChecked = false;
                ColumnSpanCountComboEditor.SelectedValue = 1;

                RowSpanCountComboEditor.SelectedValue = 1;
                this.Visibility = Visibility.Collapsed;
            }
        }

        public void UpdateViewNodeProperty(CardViewNode viewNode)
        {
            var prop = viewNode.GetProperty<Main.Card.Item.ILayoutProperty>();
            if (prop != null)
            {
                // Spans that are not variable are left untouched, even if their controls were
                // changed.
                if (prop.IsColumnSpanVariable)
                {
                    if (ColumnSpanWholeRadioButton.IsChecked == true)
                    {
                        prop.ColumnSpan = -1;
                    }
                    else
                    {
                        var sVal = ColumnSpanCountComboEditor.GetIntValue();
                        // A null from GetIntValue, such as for text that is not a number, keeps
                        // the existing span rather than overwriting it.
                        if (sVal != null)
                        {
                            prop.ColumnSpan = (int)sVal;
                        }
                    }
                }

                if (prop.IsRowSpanVariable)
                {
                    var sVal = RowSpanCountComboEditor.GetIntValue();
                    if (sVal != null)
                    {
                        prop.RowSpan = (int)sVal;
                    }
                }
            }
        }
    }
}
