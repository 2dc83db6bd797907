/*
 * Edits the minimum and maximum label column width, stored either on a grid column definition or
 * on the node's ILabelColumnWidthProperty. The single-argument interface methods pass a null
 * definition and so work on the node property. When a definition is given, it takes precedence. A
 * checked inheritance box stores null data, and any other state stores the two parsed widths.
 * Toggling the box or editing a width notifies ParentPane.ProcessEvent.
 */
using Main.Card.Item;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// LabelColumnWidthPart.xaml の相互作用ロジック
    /// </summary>
    public partial class LabelColumnWidthPart : UserControl, IViewNodePropertyPart, IGridColumnPropertyPart
    {
        public NodePropertyPane ParentPane { get; set; }

        #region これはおまじないなのだ

        /// <summary>
        /// This part adds no label text blocks.
        /// </summary>
        public void GetLabelTextBlock(IList<TextBlock> list)
        {
        }

        private void ProcessEvent(bool shouldLayout = true)
        {
            ParentPane.ProcessEvent(shouldLayout);
        }

        #endregion

        public LabelColumnWidthPart()
        {
            InitializeComponent();


            InheritanceCheckBox.Checked += (a, b) => ProcessEvent(true);

            InheritanceCheckBox.Unchecked += (a, b) => ProcessEvent(true);

            MinWidthTextBox.TextChanged += (a, b) => ProcessEvent();

            MaxWidthTextBox.TextChanged += (a, b) => ProcessEvent();
        }

        public void UpdateControl(CardViewNode viewNode)
        {
            UpdateControl(viewNode, null);
        }

        public void UpdateViewNodeProperty(CardViewNode viewNode)
        {
            UpdateColumnProperty(viewNode, null);
        }

        /// <summary>
        /// A non-null definition is the source. With a null definition, the node's property is the
        /// source, and with neither the part is cleared and collapsed.
        /// </summary>
        public void UpdateControl(CardViewNode viewNode, GridColumnDefinition definition)
        {
            var property = viewNode.GetProperty<ILabelColumnWidthProperty>();


            if (property != null || definition != null)
            {
                // Null width data on the chosen source means inherited, so the box is checked.
                InheritanceCheckBox.IsChecked = (definition != null) ?
                    (definition.LabelColumnWidthData == null) :
                    (property.LabelColumnWidthData == null);

                // The inheritance choice is hidden for DbCommon nodes.
                InheritancePanel.Visibility = (viewNode.NodeType == NodeType.DbCommon) ?
                    Visibility.Collapsed : Visibility.Visible;

                // The boxes are filled from GridColumnDefinition.GetLabelColumnWidthData, given
                // the definition, group, manager and whether the node is not DbCommon, rather than
                // read straight from the stored data.
                var data = GetLabelColumnWidthData(viewNode, definition);
                MinWidthTextBox.Text = GetWidthText(data.MinWidth);
                MaxWidthTextBox.Text = GetWidthText(data.MaxWidth);

                Visibility = Visibility.Visible;
            }
            else
            {
                InheritanceCheckBox.IsChecked = false;
                MinWidthTextBox.Text = "";
                MaxWidthTextBox.Text = "";

                Visibility = Visibility.Collapsed;
            }
        }

        private static LabelColumnWidthData GetLabelColumnWidthData(CardViewNode viewNode,
            GridColumnDefinition definition)
        {
            return GridColumnDefinition.GetLabelColumnWidthData(definition, viewNode.CardItemGroup,
                viewNode.CardItemManager,
                viewNode.NodeType != NodeType.DbCommon);
        }

        /// <summary>
        /// NaN or negative widths show as empty text. For example, -1 gives "" and 120 gives "120"
        /// (current-culture formatting).
        /// </summary>
        private static string GetWidthText(double value)
        {
            if (double.IsNaN(value) || value < 0)
            {
                return string.Empty;
            }

            return value.ToString();
        }

        public void UpdateColumnProperty(CardViewNode viewNode, GridColumnDefinition definition)
        {
            var property = viewNode.GetProperty<ILabelColumnWidthProperty>();


            // A definition takes precedence, and the node property is then left untouched.
            if (definition != null )
            {
                // This calls the parameterless instance overload, which reads the controls, not
                // the static overload that reads the stored data.
                definition.LabelColumnWidthData = GetLabelColumnWidthData();
                return;
            }

            if (property != null)
            {
                property.LabelColumnWidthData = GetLabelColumnWidthData();
            }
        }


        private LabelColumnWidthData GetLabelColumnWidthData()
        {
            // Null means inherit, and the typed widths are then ignored.
            if (InheritanceCheckBox.IsChecked.GetValueOrDefault())
            {
                return null;
            }
            var minWidth = MinWidthTextBox.GetDoubleValue();
            var maxWidth = MaxWidthTextBox.GetDoubleValue();

            return new LabelColumnWidthData(minWidth, maxWidth);
        }
    }
}
