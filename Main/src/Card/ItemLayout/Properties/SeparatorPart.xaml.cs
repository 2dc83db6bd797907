/*
 * Edits a card view node's separator text and line visibility through a text box and a check box.
 * UpdateControl copies the node's separator property into the controls and hides this part when
 * the node has none. UpdateViewNodeProperty writes the controls back onto that property. Every
 * edit is forwarded to the parent pane with no relayout requested.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// SeparatorPart.xaml の相互作用ロジック
    /// </summary>
    public partial class SeparatorPart : UserControl, IViewNodePropertyPart
    {
        /// <summary>
        /// Must be assigned before any edit event fires, because ProcessEvent dereferences it
        /// directly.
        /// </summary>
        public NodePropertyPane ParentPane { get; set; }

        public void GetLabelTextBlock(IList<TextBlock> list)
        {
            // Only the first label is handed over.
            list.Add(LabelTextBlock0);
        }

        private void ProcessEvent(bool shouldLayout = true)
        {
            this.ParentPane.ProcessEvent(shouldLayout);
        }

        public SeparatorPart()
        {
            this.InitializeComponent();

            this.LineCheckBox.SetupCheckBox();

            // All three handlers pass false, since text and line changes never ask the pane for
            // layout.
            this.TextTextBox.TextChanged += (a, b) => this.ProcessEvent(false);
            this.LineCheckBox.Checked += (a, b) => this.ProcessEvent(false);
            this.LineCheckBox.Unchecked += (a, b) => this.ProcessEvent(false);
        }

        public void UpdateControl(CardViewNode viewNode)
        {
            var prop = viewNode.GetProperty<Main.Card.Item.ISeparatorProperty>();
            if (prop != null)
            {
                this.TextTextBox.Text = prop.SeparatorText ?? string.Empty;
                this.LineCheckBox.IsChecked = prop.IsSeparatorLineVisible;
                this.Visibility = Visibility.Visible;
            }
            else
            {
                // Controls are cleared so that stale values from a previous node are not left
                // behind while the part is collapsed.
                this.TextTextBox.Text = string.Empty;
                this.LineCheckBox.IsChecked = false;
                this.Visibility = Visibility.Collapsed;
            }
        }

        public void UpdateViewNodeProperty(CardViewNode viewNode)
        {
            var prop = viewNode.GetProperty<Main.Card.Item.ISeparatorProperty>();
            if (prop != null)
            {
                prop.SeparatorText = TextTextBox.Text;
                // An indeterminate (null) check state is stored as false.
                prop.IsSeparatorLineVisible = LineCheckBox.IsChecked ?? false;
            }
        }
    }
}
