/*
 * View model for one tri-state checkbox in the packing settings tree. Setting IsEnabled pushes the
 * value down to every descendant, then recomputes each ancestor from its children. A static
 * NonReentrantBlock shared by all nodes wraps this propagation. SetChildState and
 * UpdateParentState recurse on their own rather than relying on the setters of the nodes they
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;

namespace Main.DbPacking
{
    public class PackingItemViewNode : AbstractViewModel
    {
        private static readonly NonReentrantBlock UpdateBlock = new NonReentrantBlock();
        /// <summary>
        /// Set only by the parent's constructor; null for root nodes.
        /// </summary>
        private PackingItemViewNode _parent;
        public string DisplayName { get; }
        public IList<PackingItemViewNode> ChildNodes { get; }
        internal PackingItemType ItemType { get; set; }
        internal TableId TableId { get; set; }
        internal ValueListId ValueListId { get; set; }
        private bool? _isEnabled = true;

        public bool? IsEnabled
        {
            get => _isEnabled;
            set
            {
                SetValue(ref _isEnabled, value);
                UpdateBlock.Run(() => UpdateState(_isEnabled));
            }
        }

        /// <summary>
        /// Table nodes treat an all-unchecked set of children differently in GetState.
        /// </summary>
        private bool IsSpecialNode => ItemType == PackingItemType.Table;


        internal PackingItemViewNode(PackingItemType itemType, string name,
            IList<PackingItemViewNode> childNodes = null)
        {
            ItemType = itemType;
            DisplayName = name;
            ChildNodes = childNodes;
            if (childNodes != null)
            {
                foreach (var childNode in childNodes)
                {
                    // Parent links exist only for nodes passed in childNodes, and
                    // UpdateParentState needs them to climb the tree.
                    childNode._parent = this;
                }
            }
        }

        private void UpdateState(bool? isEnabled)
        {
            SetChildState(isEnabled);

            UpdateParentState();
        }

        private void UpdateParentState()
        {
            if (_parent == null) { return; }
            _parent.IsEnabled = GetState(_parent.ChildNodes, _parent.IsSpecialNode, _parent.IsEnabled);
            _parent.UpdateParentState();
        }

        private static bool? GetState(IList<PackingItemViewNode> nodes, bool isSpecialNode, bool? currentIsEnabled)
        {
            // null children count as false here, so a single partial child prevents true.
            if (nodes.All(n => n.IsEnabled.GetValueOrDefault())) { return true; }
            // Example: a table node that is true, with one record child unchecked, gets null, not
            // false. The table itself only becomes false once it was already false.
            if (isSpecialNode)
            {
                if (nodes.All(n => n.IsEnabled == false) && currentIsEnabled == false) { return false; }
            }
            else
            {
                if (nodes.All(n => n.IsEnabled == false)) { return false; }
            }

            // A mixed set of children, or a table whose children are all off but which is not
            // itself off, gives the partial state.
            return null;
        }

        private void SetChildState(bool? isEnabled)
        {
            if (ChildNodes != null)
            {
                foreach (var node in ChildNodes)
                {
                    node.IsEnabled = isEnabled;
                    node.SetChildState(isEnabled);
                }
            }
        }
    }
}
