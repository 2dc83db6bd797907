/*
 * Shows a list of navigation entries, one per child node, and each entry asks the owning layout
 * window to switch to that node's target when invoked. SetWindow must run before any entry fires,
 * because the callbacks read _window at that moment, not when the entry is added.
 */
using Main.Card.Item.Layouter;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// ChildNodeNavigationPane.xaml の相互作用ロジック
    /// </summary>
    public partial class ChildNodeNavigationPane : UserControl
    {
        private ItemLayoutWindow _window;
        public ChildNodeNavigationPane()
        {
            InitializeComponent();
        }

        public void SetWindow(ItemLayoutWindow window)
        {
            _window = window;
        }

        public void ClearItem() => MainPanel.Children.Clear();
        public void AddItem(CardViewNode viewNode)
        {
            // The cast picks the overload that takes GridHeaderBlockInfo, so no header block is
            // supplied.
            var target = TargetItem.GetTargetItem(viewNode, (GridHeaderBlockInfo)null);
            AddItem(viewNode.Name, target);
        }

        internal void AddItem(string title, TargetItem target)
        {
            ChildNodeNavigationItem item = new ChildNodeNavigationItem(title, () => _window.UpdateTarget(target, false));
            MainPanel.Children.Add(item);
        }
    }

}
