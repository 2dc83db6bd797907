/*
 * Presents a card's layout as a tree of view nodes: one for the database-wide defaults, one for
 * the card root, one per item group and one per item. Edits to the tree are mirrored into the
 * underlying group's own child list. Insertions first detach the node from its old parent and then
 * pass through InsertChildInternal, which clamps the index. UpdateParentChild walks down from a
 * node, resetting Parent links and rebuilding each group's item list from the tree. Root-only
 * methods check or restore the order of top-level items against the table's root field order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DataStructure;
using JetBrains.Annotations;
using Main.Card.Item;
using Themes;
using UiSupporting.Mvvm;
using UtilitiesLib.Collections;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// Exactly which of the three fields below are set depends on NodeType: DbCommon and Root hold
    /// only the manager, Group holds the manager and a group, and Item holds the manager and an
    /// item.
    /// </summary>
    public class CardViewNode : AbstractViewModel
    {
        #region private readonly field(s)

        private readonly CardItemManager? _cardItemManager;
        private readonly CardItemGroup? _cardItemGroup;
        private readonly ICardItem? _cardItem;

        internal CardItemManager? CardItemManager => _cardItemManager;
        internal CardItemGroup? CardItemGroup => _cardItemGroup;
        internal ICardItem? CardItem => _cardItem;

        /// <summary>
        /// Yields the group for Group nodes and the item for Item nodes, and null for DbCommon and
        /// Root, where neither field is set.
        /// </summary>
        internal ICardElement? CardElement => _cardItemGroup ?? (ICardElement?) _cardItem;

        /// <summary>
        /// Lookup order is the item's containing group, then this node's own group, then the
        /// card-wide common property. An item with no group therefore falls through to the common
        /// setting.
        /// </summary>
        internal bool IsColumnCountAuto
            => _cardItem?.Group?.CardItemGroupProperty.IsColumnCountAuto()
                ?? _cardItemGroup?.CardItemGroupProperty.IsColumnCountAuto()
                ?? _cardItemManager!.CardCommonProperty.IsColumnCountAuto();

        /// <summary>
        /// Uses the same fallback chain as IsColumnCountAuto: item's group, then own group, then
        /// card common property.
        /// </summary>
        internal ItemPlacementType PlacementType
            => _cardItem?.Group?.CardItemGroupProperty.PlacementType
                ?? _cardItemGroup?.CardItemGroupProperty.PlacementType
                ?? _cardItemManager!.CardCommonProperty.PlacementType;

        public NodeType NodeType { get; }

        /// <summary>
        /// Set by InsertChildInternal, SetChild and UpdateParentChild, and cleared by
        /// DisconnectParent and RemoveChild.
        /// </summary>
        public CardViewNode? Parent { get; private set; }

        /// <summary>
        /// Recomputed on every read, so a group title change only shows after InvokePropertyChanged
        /// raises the change notification for this property.
        /// </summary>
        public string Name => GetNodeName();

        public Style? IconStyle => GetIconStyle();

        /// <summary>
        /// Allocated only for Root and Group nodes; null for DbCommon and Item nodes.
        /// </summary>
        public List<CardViewNode>? Children { get; }

        public bool IsExpanded { get; set; } = true;

        public void InvokePropertyChanged() => OnPropertyChanged(nameof(Name));

        /// <summary>
        /// A Group node returns its own group, and an Item node returns the group that contains it.
        /// </summary>
        internal CardItemGroup? GetCardItemGroup() => _cardItemGroup ?? _cardItem?.Group;

        /// <summary>
        /// Picks the property object owned by this node's kind; the result is null when that object
        /// is not a T.
        /// </summary>
        public T? GetProperty<T>() where T : class =>
            NodeType switch
            {
                NodeType.DbCommon => _cardItemManager!.DbDefaultProperty as T,
                NodeType.Root => _cardItemManager!.CardCommonProperty as T,
                NodeType.Group => _cardItemGroup!.CardItemGroupProperty as T,
                NodeType.Item => _cardItem!.LayoutProperty as T,
                _ => throw new ArgumentOutOfRangeException()
            };

        /// <summary>
        /// The flag passed on is false only for the DbCommon node, and the lookup is carried out by
        /// the wrapped group or item.
        /// </summary>
        public T? FindParentProperty<T, TProperty>(Func<TProperty, T?> getFunc)
            where T : class
            where TProperty : class, IInheritableCardProperty =>
            (_cardItem ?? (ICardElement?) _cardItemGroup)!.FindParentProperty(
                _cardItemManager!, NodeType != NodeType.DbCommon, getFunc);

        public T? FindProperty<T, TProperty>(Func<TProperty, T?> getFunc)
            where T : class
            where TProperty : class, IInheritableCardProperty =>
            (_cardItem ?? (ICardElement?) _cardItemGroup)!.FindProperty(
                _cardItemManager!, NodeType != NodeType.DbCommon, getFunc);

        #endregion

        #region static variable(s)

        /// <summary>
        /// Resolved once when the type is initialised and shared by every node.
        /// </summary>
        private static readonly Style RootIconStyle = IconDictionary.GetStyle("LayoutCardIconStyle");
        private static readonly Style GroupIconStyle = IconDictionary.GetStyle("LayoutGroupIconStyle");
        private static readonly Style FieldItemIconStyle = IconDictionary.GetStyle("LayoutFieldIconStyle");
        private static readonly Style SpaceItemIconStyle = IconDictionary.GetStyle("LayoutSpaceIconStyle");
        private static readonly Style SeparatorItemIconStyle = IconDictionary.GetStyle("LayoutSeparatorIconStyle");

        #endregion

        #region static method(s)

        /// <summary>
        /// The constructor is private, so each node is built through one of these factories, which
        /// fix the NodeType and the field combination.
        /// </summary>
        internal static CardViewNode CreateItemDefault(CardItemManager cardItemManager)
            => new CardViewNode(NodeType.DbCommon, cardItemManager, null, null);

        internal static CardViewNode CreateItemRoot(CardItemManager cardItemManager)
            => new CardViewNode(NodeType.Root, cardItemManager, null, null);

        internal static CardViewNode CreateItemGroup(
            CardItemManager cardItemManager, CardItemGroup cardItemGroup)
            => new CardViewNode(NodeType.Group, cardItemManager, cardItemGroup, null);

        internal static CardViewNode CreateItem(CardItemManager cardItemManager, ICardItem? cardItem)
            => new CardViewNode(NodeType.Item, cardItemManager, null, cardItem);

        #endregion

        #region constructor

        private CardViewNode(
            NodeType nodeType,
            CardItemManager? cardItemManager,
            CardItemGroup? cardItemGroup,
            ICardItem? cardItem)
        {
            NodeType = nodeType;
            _cardItemManager = cardItemManager;
            _cardItemGroup = cardItemGroup;
            _cardItem = cardItem;

            // Only container kinds get a Children list. Any other enum value throws, so no node
            // exists with an unknown type.
            switch (nodeType)
            {
                case NodeType.DbCommon:
                case NodeType.Item:
                    break;

                case NodeType.Root:
                case NodeType.Group:
                    Children = new List<CardViewNode>();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(nodeType), nodeType, null);
            }
        }

        #endregion
        
        #region method(s)

        /// <summary>
        /// DbCommon and Root refresh every control through the manager, while Group and Item
        /// refresh only their own element.
        /// </summary>
        internal void UpdateControl()
        {
            switch (NodeType)
            {
                case NodeType.DbCommon:
                case NodeType.Root:
                    _cardItemManager!.UpdateControls();
                    break;
                case NodeType.Group:
                case NodeType.Item:
                    CardElement!.UpdateControl();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A group whose Title is null is shown with an empty name.
        /// </summary>
        private string GetNodeName() => NodeType switch
        {
            NodeType.DbCommon => "DB共通",
            NodeType.Root => "カード",
            NodeType.Group => _cardItemGroup!.Title ?? string.Empty,
            NodeType.Item => _cardItem!.ItemName,
            _ => throw new ArgumentOutOfRangeException()
        };

        /// <summary>
        /// DbCommon has no icon, and an item type outside the three handled ones throws.
        /// </summary>
        private Style? GetIconStyle() => NodeType switch
        {
            NodeType.DbCommon => null,
            NodeType.Root => RootIconStyle,
            NodeType.Group => GroupIconStyle,
            NodeType.Item => _cardItem!.ItemType switch
            {
                CardItemType.Field => FieldItemIconStyle,
                CardItemType.Space => SpaceItemIconStyle,
                CardItemType.Separator => SeparatorItemIconStyle,
                _ => throw new ArgumentOutOfRangeException()
            },
            _ => throw new ArgumentOutOfRangeException()
        };

        /// <summary>
        /// Normally called on the root, which gets a null parent, so the whole subtree below is
        /// re-linked top-down.
        /// </summary>
        public void UpdateParentChild() => UpdateParentChildInternal(null);

        private void UpdateParentChildInternal(CardViewNode? parentViewNode)
        {
            Parent = parentViewNode;

            if (_cardItemGroup != null)
            {
                // The group's item list is rebuilt from scratch in tree order. Child group nodes
                // have no CardItem and are filtered out, so nested groups never appear in it.
                _cardItemGroup.Children.Clear();

                if (Children != null)
                {
                    var children = Children.Select(c => c.CardItem).Where(c => c != null);
                    _cardItemGroup.Children.AddRange(children!);
                }
            }
            else if (_cardItem != null)
            {
                // An item placed directly under Root gets a null Group, because Root has no
                // CardItemGroup.
                _cardItem.Group = parentViewNode?.CardItemGroup;
            }

            if (Children != null)
            {
                foreach (var child in Children)
                {
                    child.UpdateParentChildInternal(this);
                }
            }
        }

        /// <summary>
        /// Does nothing when Parent is unset. Otherwise it removes the node from the parent's list
        /// and the item from its group, so the node can be re-inserted elsewhere.
        /// </summary>
        private void DisconnectParent()
        {
            if (Parent != null)
            {
                Parent.Children?.Remove(this);
                Parent = null;

                var group = CardItem?.Group;
                if (group != null)
                {
                    group.Children.Remove(CardItem!);
                    CardItem!.Group = null;
                }
            }
        }

        /// <summary>
        /// Places viewNode right after baseViewNode, and appends it when baseViewNode is null or
        /// not a child. The index is looked up after detaching, so for children [A,B,C], moving A
        /// after C leaves [B,C], finds C at 1 and inserts at 2, giving [B,C,A].
        /// </summary>
        public void AddChild(CardViewNode viewNode, CardViewNode? baseViewNode = null)
        {
            // Adding a node relative to itself is a no-op, which avoids detaching the very node
            // used as the anchor.
            if (viewNode == baseViewNode)
                return;

            viewNode.DisconnectParent();

            if (baseViewNode == null)
            {
                InsertChildInternal(Children!.Count, viewNode);
            }
            else
            {
                var index = Children!.IndexOf(baseViewNode);
                if (index >= 0)
                {
                    InsertChildInternal(index + 1, viewNode);
                }
                else
                {
                    InsertChildInternal(Children.Count, viewNode);
                }
            }
        }

        /// <summary>
        /// Places viewNode before destNode, and appends it when destNode is null or not found. As
        /// in AddChild, the index is taken from the list after viewNode has been detached.
        /// </summary>
        public void InsertChild(CardViewNode viewNode, CardViewNode? destNode)
        {
            if (viewNode == destNode)
                return;

            viewNode.DisconnectParent();

            var index = destNode != null ? Children!.IndexOf(destNode) : Children!.Count;
            if (index >= 0)
            {
                InsertChildInternal(index, viewNode);
            }
            else
            {
                InsertChildInternal(Children.Count, viewNode);
            }
        }

        /// <summary>
        /// The index counts positions in the list after viewNode is detached, and out-of-range
        /// values are clamped by InsertChildInternal.
        /// </summary>
        public void InsertChild(CardViewNode viewNode, int index)
        {
            viewNode.DisconnectParent();

            InsertChildInternal(index, viewNode);
        }

        /// <summary>
        /// Clamps the index into the range 0 to Count: with 4 children, -3 becomes 0 and 10 becomes
        /// 4. For Group nodes the item is also inserted into the group at the same index, which
        /// assumes viewNode is an Item node.
        /// </summary>
        private void InsertChildInternal(int index, CardViewNode viewNode)
        {
            index = Math.Max(index, 0);
            index = Math.Min(index, Children!.Count);
            
            Children!.Insert(index, viewNode);
            viewNode.Parent = this;

            if (NodeType == NodeType.Group)
            {
                var cardItem = viewNode.CardItem!;
                _cardItemGroup!.InsertChild(index, cardItem);
            }
        }

        /// <summary>
        /// Appends without detaching and without touching the card item group, so the group's list
        /// catches up only through UpdateParentChild.
        /// </summary>
        public void SetChild(CardViewNode viewNode)
        {
            Children!.Add(viewNode);
            viewNode.Parent = this;
        }


        /// <summary>
        /// For Group nodes the item is removed from the group first, keeping both lists in step.
        /// </summary>
        public void RemoveChild(CardViewNode viewNode)
        {
            if (NodeType == NodeType.Group)
            {
                var cardItem = viewNode.CardItem!;
                _cardItemGroup!.RemoveChild(cardItem);
            }

            viewNode.Parent = null;
            Children?.Remove(viewNode);
        }

        public void ClearChildren()
        {
            if (Children == null) return;

            // Iterates over a copy because RemoveChild shrinks Children during the loop.
            var items = Children.ToArray();
            foreach (var item in items)
            {
                RemoveChild(item);
            }
        }

        /// <summary>
        /// Checks only direct children, not deeper levels.
        /// </summary>
        public bool HasGroup()
        {
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    if (child.CardItemGroup != null)
                        return true;
                }
            }

            return false;
        }

        internal IList<CardItemGroup>? GetCardItemGroupList()
        {
            var groups = new List<CardItemGroup>();
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    var g = child.CardItemGroup;
                    if (g != null)
                    {
                        groups.Add(g);
                    }
                }
            }

            // Returns null rather than an empty list when no child is a group.
            return groups.Count > 0 ? groups : null;
        }

        /// <summary>
        /// Unlike GetCardItemGroupList, this returns an empty list when nothing matches. Group
        /// children are skipped.
        /// </summary>
        internal IList<ICardItem> GetCardItemList()
        {
            var items = new List<ICardItem>();
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    var item = child.CardItem;
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Lazily yields items depth-first in tree order. Group and Root nodes contribute only
        /// their descendants.
        /// </summary>
        internal IEnumerable<ICardItem> GetAllCardItems()
        {
            if (CardItem != null)
                yield return CardItem;

            if (Children == null)
                yield break;

            foreach (var child in Children)
            foreach (var item in child.GetAllCardItems())
                yield return item;
        }

        /// <summary>
        /// Returns true only if every top-level child is a CardItem whose field is a table root
        /// field, with positions never decreasing. Positions 0,2,5 pass and 2,1 fails. A group
        /// child, another item type or an unknown field also fails.
        /// </summary>
        public bool IsChildrenDbDefinitionOrder(ITable table)
        {
            if (NodeType != NodeType.Root)
                throw new InvalidOperationException("Root でのみ呼び出し可");

            if (Children == null)
                return true;

            var indexDictionary = GetFieldIdIndexDictionary(table);

            // Starting at int.MinValue lets any first position pass, and equal positions in a row
            // are accepted.
            var nextIndex = int.MinValue;
            foreach (var child in Children)
            {
                if (child.CardItem is CardItem cardItem)
                {
                    var cardItemFieldId = cardItem.Field.Id;
                    if (indexDictionary.TryGetValue(cardItemFieldId, out var index))
                    {
                        if (index < nextIndex)
                            return false;
                        nextIndex = index;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        public void SortDbDefinitionOrder(ITable table, bool verify = true)
        {
            if (NodeType != NodeType.Root)
                throw new InvalidOperationException("Root でのみ呼び出し可");

            if (Children == null)
                return;

            // The database access lock is held for the whole rebuild of Children.
            using (table.Db.BeginAccessLock())
            {
                SortDbDefinitionOrderInternal(table, verify);
            }
        }

        /// <summary>
        /// Top-level children are re-added in root-field order. Children that are not CardItems, or
        /// whose field is not a root field, are dropped, and when two children share a field the
        /// later one wins its slot.
        /// </summary>
        private void SortDbDefinitionOrderInternal(ITable table, bool verify)
        {
            var indexDictionary = GetFieldIdIndexDictionary(table);

            var dictionary = new FlexibleList<CardViewNode>();
            foreach (var child in Children!)
            {
                if (child.CardItem is CardItem cardItem)
                {
                    var cardItemFieldId = cardItem.Field.Id;
                    if (indexDictionary.TryGetValue(cardItemFieldId, out var index))
                    {
                        dictionary[index] = child;
                    }
                }
            }

            Children.Clear();

            // Null entries are skipped when the list is rebuilt.
            foreach (var child in dictionary)
            {
                if (child != null)
                    Children.Add(child);
            }
        }

        /// <summary>
        /// Maps each root field id to its position, for example fields X, Y, Z give X→0, Y→1, Z→2.
        /// A repeated id keeps its last position.
        /// </summary>
        private static Dictionary<FieldId, int> GetFieldIdIndexDictionary(ITable table)
        {
            var dictionary = new Dictionary<FieldId, int>();

            var index = 0;
            foreach (var fieldId in table.GetRootFieldIds())
            {
                dictionary[fieldId] = index++;
            }

            return dictionary;
        }

        #endregion

        #region [Conditional("DEBUG")] method

        /// <summary>
        /// Calls to this method are compiled only in DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal void VerifyStructure()
        {
        }
        #endregion
    }
}
