/*
 * View models for the mapping tree: an observable list type, and nodes that wrap either a group
 * with child nodes or a single item with a check box. Ticking a box stores the assigned state and
 * reports it through the callback given at construction. A group counts as assigned when any node
 * beneath it is. Nodes link to their parent, so keys, enclosing groups and tables are found by
 * walking upward, and Duplicate copies a subtree into new elements while renumbering custom keys.
 */
using Infragistics.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Themes;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using DataStructure;
using DataStructure.Util;
using JetBrains.Annotations;

namespace Main.Output.Mapping
{
    public class MappingViewNodeList : ObservableCollectionExtended<MappingViewNode>
    {
    }

    public class MappingViewNode : AbstractViewModel
    {
        /// <summary>
        /// Fixed at construction and true only for the group constructor, which is also the only
        /// one that sets Children.
        /// </summary>
        private readonly bool _isGroup;
        private readonly Action<MappingViewNode, bool> _updateAssignAction;
        private readonly NonReentrantBlock _assignItemBlock = new NonReentrantBlock();

        private bool _isAssigned;
        private bool _isVisible = true;

        private static readonly Style GroupIconStyle = IconDictionary.GetStyle("RepeatItemIconStyle");
        private static readonly Style ItemIconStyle = IconDictionary.GetStyle("SingleItemIconStyle");

        public MappingViewNode ParentNode { get; set; }
        public IMappingElement Element { get; }
        [CanBeNull] public MappingGroup MappingGroup => Element as MappingGroup;
        [CanBeNull] public MappingItem MappingItem => Element as MappingItem;
        public string Name => Element.Name;
        public int BranchNo { get; set; } = 1;

        /// <summary>
        /// Groups show an icon and no check box; items show the reverse.
        /// </summary>
        public Style IconStyle => _isGroup ? GroupIconStyle : ItemIconStyle;
        public Visibility IconVisibility => _isGroup ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CheckBoxVisibility => _isGroup ? Visibility.Collapsed : Visibility.Visible;

        public Visibility NodeVisibility => _isVisible ? Visibility.Visible : Visibility.Collapsed;

        public bool CheckBoxIsChecked
        {
            get => this._isAssigned;
            set
            {
                // Writes from the binding always notify, unlike the builder's restore path, which
                // passes notify false.
                this.AssignItem(value, true);
            }
        }

        public bool IsExpanded { get; set; }

        public IList<MappingViewNode> Children { get; }

        /****************************************************************************/

        public MappingViewNode(MappingGroup group, MappingViewNodeList children, Action<MappingViewNode, bool> updateAssignAction)
        {
            _isGroup = true;
            _updateAssignAction = updateAssignAction;
            Element = group;
            Children = children;
        }

        public MappingViewNode(MappingItem item, Action<MappingViewNode, bool> updateAssignAction)
        {
            _isGroup = false;
            _updateAssignAction = updateAssignAction;
            // Item nodes leave Children null, which is where IsAssigned and TraverseNode stop.
            Element = item;
        }

        public string GetFullKey()
        {
            var parentKey = ParentNode?.GetFullKey();
            // Branch 1 adds no suffix, so a child B with BranchNo 2 under a root A with BranchNo 1
            // gives the key A-B,2.
            var partKey = Element.PartKey + (BranchNo > 1 ? $@",{BranchNo}" : null);
            return parentKey != null ? $@"{parentKey}-{partKey}" : partKey;
        }

        public void SetVisible(bool isVisible)
        {
            this.SetValue(ref _isVisible, isVisible, "NodeVisibility");
        }

        public bool IsAssigned()
        {
            if (_isGroup)
            {
                var children = Children;

                // A group's own _isAssigned is not consulted; the group is assigned when any
                // descendant item is, checked recursively, and a null child list gives false.
                return children != null && children.Any(node => node.IsAssigned());
            }
            else
            {
                return _isAssigned;
            }
        }

        public IMappingElement GetAssignedElement()
        {
            if (!this.IsAssigned())
                return null;

            return this.Element;
        }

        public MappingViewNode GetGroupViewNode()
        {
            // The walk starts with this node, so a group node returns itself.
            for (var node = this; node != null; node = node.ParentNode)
            {
                if (node.Element.ElementType == MappingElementType.Group)
                    return node;
            }
            return null;
        }

        public MappingViewNode GetItemViewNode()
        {
            if (Element.ElementType != MappingElementType.Item)
                return null;

            return this;
        }

        public void AssignItem(bool isAssigned, bool notify = true)
        {
            // Runs inside _assignItemBlock; with notify false only the bound check-box state
            // changes.
            _assignItemBlock.Run(() =>
            {
                this.SetValue(ref _isAssigned, isAssigned, "CheckBoxIsChecked");
                if (notify)
                    _updateAssignAction.Invoke(this, isAssigned);
            });
        }

        public void Redraw()
        {
            OnPropertyChanged("Name");
        }

        public static void TraverseNode(IList<MappingViewNode> viewNodeList,  Action<MappingViewNode> action)
        {
            // Pre-order and depth-first: a node is visited before its children.
            foreach (var viewNode in viewNodeList)
            {
                action(viewNode);
                if (viewNode.Children != null)
                    TraverseNode(viewNode.Children, action);
            }
        }

        public (MappingViewNode viewNode, long lastCustomKeyNo) Duplicate(IdCreator idCreator, ITable rootTable, long lastCustomKeyNo)
        {
            // Copies belong to the table of the nearest group's target band above this node's
            // parent, or to rootTable at the top level.
            var parentTable = ParentNode?.GetGroupViewNode()?.MappingGroup?.GetTargetBand().GetTable() ?? rootTable;
            // The counter is passed by ref through the whole subtree and returned with the copy; a
            // last number of 4 and two custom items give keys 5 and 6, and 6 is returned.
            return (DuplicateNodeInternal(this, idCreator, parentTable, ref lastCustomKeyNo), lastCustomKeyNo);
        }

        private static MappingViewNode DuplicateNodeInternal(MappingViewNode viewNode, IdCreator idCreator, ITable table, ref long lastCustomKeyNo)
        {
            var content = viewNode.Element.GetContent().SerializingClone();
            // Child elements are cleared because the children are rebuilt from the duplicated
            // child nodes.
            content.Elements = null;
            // Only positive custom keys are renumbered.
            if (content.ValueInfo?.CustomKeyNo > 0)
                content.ValueInfo.CustomKeyNo = ++lastCustomKeyNo;

            if (viewNode.MappingGroup != null)
            {
                // Children resolve their table from this group's target band.
                var childTable = viewNode.MappingGroup.GetTargetBand().GetTable();
                var children = new MappingViewNodeList();
                foreach (var child in viewNode.Children)
                {
                    var c = DuplicateNodeInternal(child, idCreator, childTable, ref lastCustomKeyNo);
                    children.Add(c);
                }

                var group = MappingGroup.Create(content, idCreator, table);
                // New nodes start unassigned with BranchNo 1 and reuse the original node's
                // callback.
                var newViewNode = new MappingViewNode(group, children, viewNode._updateAssignAction);
                foreach (var child in children)
                    child.ParentNode = newViewNode;
                return newViewNode;
            }

            if (viewNode.MappingItem != null)
            {
                var item = MappingItem.Create(content, idCreator, table);
                return new MappingViewNode(item, viewNode._updateAssignAction);
            }

            return null;
        }

        /// <summary>
        /// Calls to this method are removed unless the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void DumpNode(int layer = 0)
        {
            var indent = string.Join("", Enumerable.Repeat("| ", layer));
            if (Children != null)
            {
                layer++;
                foreach (var node in Children)
                {
                }
            }
        }

        /// <summary>
        /// Like DumpNode, calls exist only in builds with the DEBUG symbol defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Validate(long lastCustomKeyNo)
        {
            var customValueInfo = this.MappingItem?.ValueInfo as MappingCustomValueInfo;
        }
    }
}
