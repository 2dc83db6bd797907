/*
 * Dialog that shows the layer tree with single selection, preselects the given layer and, on OK,
 * returns the active layer in ActiveItem with DialogResult true. Without an active layer it shows
 * a message and stays open.
 */
using System.Collections.Generic;
using System.Windows;
using UiSupporting;

namespace Main.Output.CustomItem
{
    public partial class LayerSelectWindow
    {
        public LayerViewItem ActiveItem { get; private set; }

        private readonly UiGlobal _uiGlobal;

        public LayerSelectWindow(UiGlobal uiGlobal, IList<LayerViewItem> layerItemList, LayerViewItem activeItem)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;

            var layouts = DataTree.GlobalNodeLayouts;
            SetLayout(layouts);

            DataTree.SelectionSettings.NodeSelection = Infragistics.Controls.Menus.TreeSelectionType.Single;
            DataTree.ItemsSource = layerItemList;
            if (activeItem != null)
            {
                // Both selected and active are set, so pressing OK without clicking returns the
                // initial layer.
                DataTree.SelectedDataItems = new object[] { activeItem };
                DataTree.ActiveDataItem = activeItem;
            }

            OkButton.Click += OkButtonClick;
        }

        private void SetLayout(Infragistics.Controls.Menus.GlobalNodeLayoutCollection layouts)
        {
            // Binds LayerViewItem nodes by type name to their DisplayName and IsExpanded
            // properties; the key and type name are matched as plain strings.
            layouts.Add(new Infragistics.Controls.Menus.NodeLayout()
            {
                Key = "ViewNodeLayout",
                DisplayMemberPath = "DisplayName",
                TargetTypeName = "LayerViewItem",
                IsExpandedMemberPath = "IsExpanded",
            });
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Reads the active item, not the selection, and anything that is not a LayerViewItem
            // counts as nothing chosen.
            ActiveItem = DataTree.ActiveDataItem as LayerViewItem;
            if (ActiveItem == null)
            {
                _uiGlobal.ShowMessage("階層を選択してください。", Title, MessageBoxButton.OK);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
