/*
 * Tree node for a layer, built either as a table's root band or as a mapping group's target band,
 * holding the display name and band used by the layer dialogs. The constructor points each child's
 * Parent back to the new node, so the tree can be walked both ways; a root's Parent stays null.
 */
using System.Collections.Generic;
using DataStructure;
using Main.Output.Mapping;
using UiSupporting.Mvvm;

namespace Main.Output.CustomItem
{
    public class LayerViewItem : AbstractViewModel
    {
        /// <summary>
        /// Nodes start expanded, so the whole tree shows at first.
        /// </summary>
        private bool _isExpanded = true;

        public static LayerViewItem CreateRootItem(ITable table,
            IList<LayerViewItem> children = null, object content = null)
        {
            return new LayerViewItem(table.Name, children, table.GetRootBand())
            {
                Content = content
            };
        }
        
        public static LayerViewItem CreateItem(MappingGroup group,
            IList<LayerViewItem> children = null, object content = null)
        {
            return new LayerViewItem(group.Name, children, group.GetTargetBand())
            {
                Content = content
            };
        }

        private LayerViewItem(string displayName, IList<LayerViewItem> children, IBand band)
        {
            Band = band;
            DisplayName = displayName;
            Children = children;
            // A leaf may have null children.
            if (children != null)
            {
                foreach (var item in children)
                {
                    item.Parent = this;
                }
            }
        }

        /// <summary>
        /// Set only by the parent's constructor, which is how UpdateLayerText walks up to the root.
        /// </summary>
        public LayerViewItem Parent { get; private set; }

        public IBand Band { get; }

        public string DisplayName { get; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetValue(ref _isExpanded, value); }
        }

        public IList<LayerViewItem> Children { get; }

        /// <summary>
        /// Arbitrary data for the caller, set through the factory methods.
        /// </summary>
        public object Content { get; set; }

        public override string ToString()
        {
            return "LayerViewItem: " + DisplayName;
        }
    }
}
