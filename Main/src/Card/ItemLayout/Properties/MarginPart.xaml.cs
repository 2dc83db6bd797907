/*
 * Shows four margin settings of a card layout node: item gap, item edge, group gap and group edge.
 * Each setting appears as a label, a summary text box and a detail button, and is edited through
 * MarginSettingWindow. A nested ComponentSet per setting holds its controls, a getter and setter
 * for its property type, and the values loaded from the node. UpdateControl loads these values
 * from a CardViewNode, a dialog may replace the held margin, and UpdateViewNodeProperty writes it
 * back. ParentPane must be set before a dialog result is applied, because each change is reported
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Main.Card.Item;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// MarginPart.xaml の相互作用ロジック
    /// </summary>
    public partial class MarginPart : IViewNodePropertyPart
    {
        /// <summary>
        /// The order is fixed as item gap, item edge, group gap, group edge, and GetLabelTextBlock
        /// returns the labels in this order.
        /// </summary>
        private readonly IComponentSet[] _allSet;

        public NodePropertyPane ParentPane { get; set; }

        /// <summary>
        /// Reports an edit to the parent pane and passes shouldLayout on, which is true by default.
        /// </summary>
        private void ProcessEvent(bool shouldLayout = true)
        {
            ParentPane.ProcessEvent(shouldLayout);
        }

        public MarginPart()
        {
            InitializeComponent();

            // The two booleans in each set are isGroup and isEdge. They choose the dialog's
            // wording and figure, and whether a value has two parts or four.
            _allSet = new IComponentSet[]
            {
                //項目間の余白
                new ComponentSet<IItemGapMarginProperty>(
                    LabelTextBlock0, ItemGapTextBox, ItemGapDetailButton,
                    property => property.ItemGapMargin,
                    (property, m) => property.ItemGapMargin = m, false, false, this),
                //項目端の余白
                new ComponentSet<IItemEdgeMarginProperty>(
                    LabelTextBlock1, ItemEdgeTextBox, ItemEdgeDetailButton,
                    property => property.ItemEdgeMargin,
                    (property, m) => property.ItemEdgeMargin = m, false, true, this),
                //グループ間の余白
                new ComponentSet<IGroupGapMarginProperty>(
                    LabelTextBlock2, GroupGapTextBox, GroupGapDetailButton,
                    property => property.GroupGapMargin,
                    (property, m) => property.GroupGapMargin = m, true, false, this),
                //グループ端の余白
                new ComponentSet<IGroupEdgeMarginProperty>(
                    LabelTextBlock3, GroupEdgeTextBox, GroupEdgeDetailButton,
                    property => property.GroupEdgeMargin,
                    (property, m) => property.GroupEdgeMargin = m, true, true, this),
            };
        }

        /// <summary>
        /// Adds the label of every set to the caller's list, including labels of sets that are
        /// hidden for the current node.
        /// </summary>
        public void GetLabelTextBlock(IList<TextBlock> list)
        {
            foreach (var c in _allSet)
            {
                list.Add(c.TextBlock);
            }
        }

        public void UpdateControl(CardViewNode viewNode)
        {
            foreach (var c in _allSet)
            {
                c.UpdateControl(viewNode);
            }
        }

        /// <summary>
        /// Writes every held margin back, including null, which means inherit. Sets whose property
        /// the node lacks are skipped.
        /// </summary>
        public void UpdateViewNodeProperty(CardViewNode viewNode)
        {
            foreach (var c in _allSet)
            {
                c.UpdateViewNodeProperty(viewNode);
            }
        }

        /// <summary>
        /// Shows the message through the window that owns the parent pane.
        /// </summary>
        private void ShowMessage(string msg)
        {
            ParentPane.ParentWindow.ShowMessage(msg);
        }

        private interface IComponentSet
        {
            TextBlock TextBlock { get; }

            void UpdateControl(CardViewNode viewNode);

            void UpdateViewNodeProperty(CardViewNode viewNode);
        }

        /// <summary>
        /// Binds one margin setting to its controls. TProperty selects the property interface on
        /// the node, and the getter and setter read and write the margin on it.
        /// </summary>
        private class ComponentSet<TProperty> : IComponentSet
            where TProperty : class, IInheritableCardProperty
        {
            private readonly TextBlock _textBlock;
            private readonly TextBox _textBox;
            /// <summary>
            /// The original text colour, restored when the setting has its own margin again after
            /// being shown in gray.
            /// </summary>
            private readonly Brush _textBoxForeground;
            private readonly Button _detailButton;
            private readonly Func<TProperty, CardElementMargin> _getFunc;
            private readonly Action<TProperty, CardElementMargin> _setAction;
            private readonly bool _isGroup;
            private readonly bool _isEdge;

            /// <summary>
            /// The margin found on an ancestor, shown in gray when this node has none, and passed
            /// to the dialog for inheriting.
            /// </summary>
            private CardElementMargin _parentMargin;
            /// <summary>
            /// This node's own margin, or null when it inherits; UpdateViewNodeProperty writes
            /// exactly this value.
            /// </summary>
            private CardElementMargin _margin;
            private bool _is2Elements;
            private NodeType _nodeType;
            /// <summary>
            /// When this is non-null, the dialog is blocked and this text is shown instead. It is
            /// set for item nodes whose column count is automatic.
            /// </summary>
            private string _denyMessage;

            public TextBlock TextBlock => _textBlock;

            public ComponentSet(TextBlock textBlock, TextBox textBox, Button detailButton,
                Func<TProperty, CardElementMargin> getFunc, Action<TProperty, CardElementMargin> setAction,
                bool isGroup, bool isEdge, MarginPart marginPart)
            {
                _textBlock = textBlock;
                _textBox = textBox;
                _textBoxForeground = textBox.Foreground;
                _detailButton = detailButton;
                _getFunc = getFunc;
                _setAction = setAction;
                _isGroup = isGroup;
                _isEdge = isEdge;

                // Double-clicking the text box and clicking the button both open the same dialog.
                textBox.MouseDoubleClick += (sender, e) => OpenMarginSettingWindow(marginPart);
                detailButton.Click += (sender, e) => OpenMarginSettingWindow(marginPart);
            }

            private void OpenMarginSettingWindow(MarginPart marginPart)
            {
                if (!string.IsNullOrEmpty(_denyMessage))
                {
                    marginPart.ShowMessage(_denyMessage);
                    return;
                }

                // The dialog receives the own and ancestor margins and the flags loaded by
                // UpdateControl, and is centred on the window that contains this part.
                var window = new MarginSettingWindow(_margin,
                    _parentMargin, _isGroup, _is2Elements, _isEdge, _nodeType)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = ControlUtility.FindWindow(marginPart)
                };

                var b = window.ShowDialog();

                // Cancelling or closing the window gives false or null, and nothing changes.
                if (!b.GetValueOrDefault())
                {
                    return;
                }

                // ResultMargin is null when the user chose to inherit; the text then falls back to
                // the ancestor value in gray.
                UpdateMarginControl(window.ResultMargin);

                // This does not touch the node; only UpdateViewNodeProperty writes _margin to it.
                marginPart.ProcessEvent();
            }

            private void SetVisibility(Visibility visibility)
            {
                _textBlock.Visibility = visibility;
                _textBox.Visibility = visibility;
                _detailButton.Visibility = visibility;
            }

            /// <summary>
            /// If the node has no property of this type, the setting does not apply to it and its
            /// row is hidden.
            /// </summary>
            public void UpdateControl(CardViewNode viewNode)
            {
                var property = viewNode.GetProperty<TProperty>();
                if (property != null)
                {
                    _denyMessage = viewNode.NodeType == NodeType.Item && viewNode.IsColumnCountAuto
                        ? "配置列数が「自動」の場合、項目毎の余白の設定は出来ません。"
                        : null;

                    // The ancestor value is found through the same getter used for this node.
                    _parentMargin = viewNode
                        .FindParentProperty<CardElementMargin, TProperty>(_getFunc);

                    // The node type and the two-part flag are kept for the dialog and for
                    // formatting the text.
                    _is2Elements = Is2Elements(viewNode, _isGroup, _isEdge);
                    _nodeType = viewNode.NodeType;

                    var margin = _getFunc(property);
                    UpdateMarginControl(margin);

                    SetVisibility(Visibility.Visible);
                }
                else
                {
                    SetVisibility(Visibility.Collapsed);
                }
            }

            /// <summary>
            /// Edge margins always have four sides. A gap margin has two parts, vertical and
            /// horizontal, unless the node's type matches the setting: a group gap on a Group node
            /// and an item gap on an Item node keep four sides.
            /// </summary>
            private static bool Is2Elements(CardViewNode viewNode, bool isGroup, bool isEdge)
            {
                if (isEdge)
                {
                    return false;
                }
                return isGroup
                    ? viewNode.NodeType != NodeType.Group
                    : viewNode.NodeType != NodeType.Item;
            }

            /// <summary>
            /// Stores the margin and refreshes the text; a null margin is drawn in gray.
            /// </summary>
            private void UpdateMarginControl(CardElementMargin margin)
            {
                _margin = margin;

                _textBox.Foreground = margin != null
                    ? _textBoxForeground
                    : Brushes.Gray;

                // With neither an own nor a parent margin, zero margins are shown.
                var m = margin ?? _parentMargin ?? new CardElementMargin();
                _textBox.Text = GetMarginText(m);
            }

            /// <summary>
            /// Writes back the held margin whether or not the user changed it.
            /// </summary>
            public void UpdateViewNodeProperty(CardViewNode viewNode)
            {
                var property = viewNode.GetProperty<TProperty>();
                if (property != null)
                {
                    _setAction(property, _margin);
                }
            }

            /// <summary>
            /// When all sides are equal, one number is shown with a suffix: 5 on all sides reads "5
            /// (四辺)", or "5 (縦横)" for a two-part margin. Otherwise a two-part margin of 8, 4, 8, 4
            /// reads "8, 4", because for such margins the dialog stores Left equal to Right and Top
            /// equal to Bottom.
            /// </summary>
            private string GetMarginText(CardElementMargin margin)
            {
                //全部同一
                if (margin.Left == margin.Top &&
                    margin.Left == margin.Right &&
                    margin.Left == margin.Bottom)
                {
                    var s = _is2Elements ? "縦横" : "四辺";
                    return $"{margin.Left} ({s})";
                }
                //2要素
                return !_is2Elements
                    ? $"{margin.Left}, {margin.Top}, {margin.Right}, {margin.Bottom}"
                    : $"{margin.Left}, {margin.Top}";
            }
        }
    }
}
