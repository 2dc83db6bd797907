/*
 * Keeps a trail of breadcrumb items in MainPanel, where each newly added item becomes the last one
 * and the previous last one is marked not current. Selecting an item first runs the caller's
 * action, then marks that item current and removes every item after it, so the trail shrinks back
 * to the chosen step.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace Main.DbHistory
{

    /// <summary>
    /// BreadcrumbNavigationPane.xaml の相互作用ロジック
    /// </summary>
    public partial class BreadcrumbNavigationPane : UserControl
    {
        public BreadcrumbNavigationPane()
        {
            InitializeComponent();
        }

        public void ClearItem()
        {
            MainPanel.Children.Clear();
        }

        internal void AddItem(DbHistoryViewModel.DetailItem detailItem, Action<DbHistoryViewModel.DetailItem> itemSelectedAction)
        {

            //カレントをfalse
            MainPanel.Children.OfType<BreadcrumbNavigationItem>().LastOrDefault()?.SetCurrent(false);

            // The caller's action runs before the trail is trimmed.
            var newItem = new BreadcrumbNavigationItem(detailItem, item =>
            {
                itemSelectedAction(item);
                ItemSelected(item);
            });

            MainPanel.Children.Add(newItem);
        }

        private void ItemSelected(DbHistoryViewModel.DetailItem detailItem)
        {
            var p = MainPanel.Children;
            var cnt = p.Count;
            // The first item whose DetailItem is == the selected one wins; if no item matches, the
            // panel is left unchanged.
            for (int i = 0; i < cnt; i++)
            {
                var item = p[i] as BreadcrumbNavigationItem;
                if (item != null && item.DetailItem == detailItem)
                {
                    //selected
                    item.SetCurrent(true);

                    // With 5 items and index 1 selected, 5-1-1=3 items (indexes 2 to 4) are
                    // removed; selecting the last item removes none.
                    int removeCount = cnt - i - 1;
                    if (removeCount > 0)
                    {
                        // remove next items
                        p.RemoveRange(i + 1, removeCount);
                    }

                    break;
                }
            }
        }
    }
}
