// Stand-in for the Infragistics WPF data tree (a paid product that can't be had): a plain WPF control that builds
// nodes from its ItemsSource through its node layouts, with the members the program calls. No rendering, no theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Infragistics.DragDrop;

namespace Infragistics.Controls.Menus
{
    public enum TreeCheckBoxMode { Auto, Manual }
    public enum TreeDropDestination { Inside, Before, After }
    public enum TreeMouseEditingAction { None, SingleClick, DoubleClick }
    public enum TreeSelectionType { None, Single, Multiple }

    public class CheckBoxSettings : DependencyObject
    {
        public TreeCheckBoxMode CheckBoxMode { get; set; }
        public Visibility CheckBoxVisibility { get; set; } = Visibility.Collapsed;
        public bool IsCheckBoxThreeState { get; set; }
    }

    public class CheckBoxSettingsOverride : DependencyObject
    {
        public Visibility? CheckBoxVisibility { get; set; }
    }

    public class TreeEditingSettings : DependencyObject
    {
        public bool AllowDeletion { get; set; }
        public bool AllowEditing { get; set; }
        public bool IsEnterKeyEditingEnabled { get; set; }
        public bool IsF2EditingEnabled { get; set; }
        public TreeMouseEditingAction IsMouseActionEditingEnabled { get; set; }
        public bool IsOnNodeActiveEditingEnabled { get; set; }
    }

    public class TreeEditingSettingsOverride : DependencyObject
    {
        public bool? AllowDeletion { get; set; }
        public bool? AllowEditing { get; set; }
    }

    public class TreeSelectionSettings : DependencyObject
    {
        public TreeSelectionType NodeSelection { get; set; } = TreeSelectionType.Single;
        public ObservableCollection<XamDataTreeNode> SelectedNodes { get; } = new ObservableCollection<XamDataTreeNode>();
    }

    /// <summary>How the nodes of one data type are built: Key names the property that holds the children.</summary>
    public class NodeLayout : DependencyObject
    {
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(nameof(Key), typeof(string), typeof(NodeLayout));
        public string Key { get => (string)GetValue(KeyProperty); set => SetValue(KeyProperty, value); }

        public static readonly DependencyProperty TargetTypeNameProperty = DependencyProperty.Register(nameof(TargetTypeName), typeof(string), typeof(NodeLayout));
        public string TargetTypeName { get => (string)GetValue(TargetTypeNameProperty); set => SetValue(TargetTypeNameProperty, value); }

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(NodeLayout));
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(NodeLayout));
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

        public string CheckBoxMemberPath { get; set; }
        public string IsExpandedMemberPath { get; set; }
        public string IsSelectedMemberPath { get; set; }
        public bool? IsDraggable { get; set; }
        public bool? IsDropTarget { get; set; }
        public CheckBoxSettingsOverride CheckBoxSettings { get; } = new CheckBoxSettingsOverride();
        public TreeEditingSettingsOverride EditingSettings { get; set; } = new TreeEditingSettingsOverride();
    }

    public class GlobalNodeLayoutCollection : ObservableCollection<NodeLayout> { }

    public class NodesManager
    {
        internal NodesManager(int level) { Level = level; }

        public int Level { get; }
    }

    public abstract class Node : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class XamDataTreeNodesCollection : ObservableCollection<XamDataTreeNode> { }

    public class XamDataTreeNode : Node
    {
        private bool _isExpanded, _isSelected, _isActive, _isEditing;

        internal XamDataTreeNode(XamDataTree tree, object data, int level, XamDataTreeNode parent)
        {
            Tree = tree;
            Data = data;
            Parent = parent;
            Manager = new NodesManager(level);
            Control = new XamDataTreeNodeControl { Node = this, Content = data };
        }

        internal XamDataTree Tree { get; }
        public XamDataTreeNode Parent { get; }
        public object Data { get; }
        public NodesManager Manager { get; }
        public XamDataTreeNodeControl Control { get; }
        public XamDataTreeNodesCollection Nodes { get; } = new XamDataTreeNodesCollection();
        public bool HasChildren => Nodes.Count > 0;

        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); Tree?.RaiseExpansionChanged(this); } }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                var selected = Tree?.SelectionSettings.SelectedNodes;
                if (selected != null && value && !selected.Contains(this))
                {
                    if (Tree.SelectionSettings.NodeSelection == TreeSelectionType.Single)
                        foreach (var other in selected.ToList()) other.IsSelected = false;
                    selected.Add(this);
                }
                else if (selected != null && !value)
                    selected.Remove(this);
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                if (Tree != null)
                    Tree.ActiveNode = value ? this : Tree.ActiveNode == this ? null : Tree.ActiveNode;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public bool IsEditing { get => _isEditing; internal set { _isEditing = value; OnPropertyChanged(nameof(IsEditing)); } }
    }

    public class XamDataTreeNodeControl : ContentControl
    {
        public XamDataTreeNode Node { get; internal set; }
    }

    public class ActiveNodeChangedEventArgs : EventArgs
    {
        public XamDataTreeNode OriginalActiveTreeNode { get; internal set; }
        public XamDataTreeNode NewActiveTreeNode { get; internal set; }
    }

    public class NodeEventArgs : EventArgs
    {
        public XamDataTreeNode Node { get; internal set; }
        /// <summary>
        /// This stub never sets Editor, so edit-mode handlers always get null here. The real tree
        /// passes in the node's editor.
        /// </summary>
        public FrameworkElement Editor { get; internal set; }
    }

    public class InitializeNodeEventArgs : NodeEventArgs { }
    public class NodeExpansionChangedEventArgs : NodeEventArgs { }

    public class BeginEditingNodeEventArgs : NodeEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class TreeExitEditingEventArgs : NodeEventArgs
    {
        public bool Cancel { get; set; }
        public object NewValue { get; internal set; }
        public bool EditingCanceled { get; internal set; }
    }

    public class TreeDropEventArgs : EventArgs
    {
        public TreeDropEventArgs(DragDropEventArgs dragDropEventArgs, TreeDropDestination destination)
        {
            DragDropEventArgs = dragDropEventArgs;
            DropDestination = destination;
        }

        public DragDropEventArgs DragDropEventArgs { get; }
        public TreeDropDestination DropDestination { get; }
        public bool Handled { get; set; }
    }

    /// <summary>A tree built from ItemsSource: a node per item, children read from the property that the item's NodeLayout names.</summary>
    [ContentProperty(nameof(GlobalNodeLayouts))]
    public class XamDataTree : Control
    {
        private XamDataTreeNode _activeNode;
        private IEnumerable _itemsSource;

        public GlobalNodeLayoutCollection GlobalNodeLayouts { get; } = new GlobalNodeLayoutCollection();
        public XamDataTreeNodesCollection Nodes { get; } = new XamDataTreeNodesCollection();
        public CheckBoxSettings CheckBoxSettings { get; } = new CheckBoxSettings();
        public TreeEditingSettings EditingSettings { get; } = new TreeEditingSettings();
        public TreeSelectionSettings SelectionSettings { get; } = new TreeSelectionSettings();

        public event EventHandler<ActiveNodeChangedEventArgs> ActiveNodeChanged;
        public event EventHandler<InitializeNodeEventArgs> InitializeNode;
        public event EventHandler<NodeExpansionChangedEventArgs> NodeExpansionChanged;
        public event EventHandler<BeginEditingNodeEventArgs> NodeEnteringEditMode;
        public event EventHandler<NodeEventArgs> NodeEnteredEditMode;
        public event EventHandler<TreeExitEditingEventArgs> NodeExitingEditMode;
        public event EventHandler<NodeEventArgs> NodeExitedEditMode;
        public event EventHandler<DragDropStartEventArgs> NodeDraggingStart;
        public event EventHandler<TreeDropEventArgs> NodeDragDrop;
        public event EventHandler<DragDropEventArgs> NodeDragEnd;

        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= SourceChanged;
                _itemsSource = value;
                if (_itemsSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += SourceChanged;
                Rebuild();
            }
        }

        public IList SelectedDataItems
        {
            get => SelectionSettings.SelectedNodes.Select(n => n.Data).ToList();
            set
            {
                foreach (var node in AllNodes())
                    node.IsSelected = value != null && value.Contains(node.Data);
            }
        }

        public XamDataTreeNode ActiveNode
        {
            get => _activeNode;
            set
            {
                if (_activeNode == value) return;
                var old = _activeNode;
                _activeNode = value;
                if (old != null) old.IsActive = false;
                if (value != null) value.IsActive = true;
                ActiveNodeChanged?.Invoke(this, new ActiveNodeChangedEventArgs { OriginalActiveTreeNode = old, NewActiveTreeNode = value });
            }
        }

        public object ActiveDataItem
        {
            get => ActiveNode?.Data;
            set => ActiveNode = AllNodes().FirstOrDefault(n => Equals(n.Data, value));
        }

        public XamDataTreeNode[] GetNodesFromItems(IEnumerable items, bool searchAllNodes)
        {
            var wanted = items.Cast<object>().ToList();
            return (searchAllNodes ? AllNodes() : Nodes).Where(n => wanted.Contains(n.Data)).ToArray();
        }

        public XamDataTreeNode FindNode<T>(Func<T, bool> match, bool searchAllNodes)
            => (searchAllNodes ? AllNodes() : Nodes).FirstOrDefault(n => n.Data is T data && match(data));

        public void TraverseNodes(Action<XamDataTreeNode> action)
        {
            foreach (var node in AllNodes().ToList())
                action(node);
        }

        public bool EnterEditMode(XamDataTreeNode node)
        {
            var args = new BeginEditingNodeEventArgs { Node = node };
            NodeEnteringEditMode?.Invoke(this, args);
            if (args.Cancel)
                return false;
            node.IsEditing = true;
            NodeEnteredEditMode?.Invoke(this, new NodeEventArgs { Node = node });
            return true;
        }

        public bool ExitEditMode(bool cancel)
        {
            var node = AllNodes().FirstOrDefault(n => n.IsEditing);
            if (node == null)
                return true;
            var args = new TreeExitEditingEventArgs { Node = node, NewValue = node.Data, EditingCanceled = cancel };
            NodeExitingEditMode?.Invoke(this, args);
            if (args.Cancel)
                return false;
            node.IsEditing = false;
            NodeExitedEditMode?.Invoke(this, new NodeEventArgs { Node = node });
            return true;
        }

        internal void RaiseExpansionChanged(XamDataTreeNode node) => NodeExpansionChanged?.Invoke(this, new NodeExpansionChangedEventArgs { Node = node });

        public void RaiseNodeDraggingStart(DragDropStartEventArgs args) => NodeDraggingStart?.Invoke(this, args);
        public void RaiseNodeDragDrop(TreeDropEventArgs args) => NodeDragDrop?.Invoke(this, args);
        public void RaiseNodeDragEnd(DragDropEventArgs args) => NodeDragEnd?.Invoke(this, args);

        internal IEnumerable<XamDataTreeNode> AllNodes() => Nodes.SelectMany(Descendants);

        private static IEnumerable<XamDataTreeNode> Descendants(XamDataTreeNode node) => new[] { node }.Concat(node.Nodes.SelectMany(Descendants));

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        /// <summary>
        /// Every change to the source rebuilds all nodes, so node objects held from before stop
        /// being part of the tree. The active item is found again by Equals, but the selection is
        /// lost.
        /// </summary>
        private void Rebuild()
        {
            var active = ActiveNode?.Data;
            _activeNode = null;
            SelectionSettings.SelectedNodes.Clear();
            Nodes.Clear();
            foreach (var node in Build(_itemsSource, 0, null))
                Nodes.Add(node);
            if (active != null)
                ActiveDataItem = active;
        }

        private IEnumerable<XamDataTreeNode> Build(IEnumerable items, int level, XamDataTreeNode parent)
        {
            if (items == null)
                yield break;
            foreach (var item in items)
            {
                var node = new XamDataTreeNode(this, item, level, parent);
                var layout = GlobalNodeLayouts.FirstOrDefault(l => l.TargetTypeName == item?.GetType().Name) ?? GlobalNodeLayouts.FirstOrDefault(l => l.TargetTypeName == null);
                // The children are read once, when the tree is built. A later change to a child
                // collection goes unnoticed until ItemsSource itself changes, whereas the real
                // tree follows changes to child collections.
                if (layout?.Key != null && item?.GetType().GetProperty(layout.Key)?.GetValue(item, null) is IEnumerable children && !(children is string))
                {
                    foreach (var child in Build(children, level + 1, node))
                        node.Nodes.Add(child);
                }
                InitializeNode?.Invoke(this, new InitializeNodeEventArgs { Node = node });
                yield return node;
            }
        }
    }
}

namespace Infragistics.Controls.Menus.Primitives
{
    public class NodesPanel : Panel
    {
        public IList<XamDataTreeNode> VisibleNodes { get; } = new List<XamDataTreeNode>();
    }
}
