/*
 * Shows a trail of breadcrumb items. Each added item demotes the previous last item from current.
 * Selecting an item makes it current, removes every item after it, then runs the caller's action
 * for it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.BreadcrumbNavigation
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

        public void AddItem<T>(T detailItem, Action<T> itemSelectedAction) where T : IBreadcrumbItem
        {
            var lastItem = MainPanel.Children.OfType<BreadcrumbNavigationItem>().LastOrDefault();
            lastItem?.SetCurrent(false);

            var bi = new BreadcrumbNavigationItem(detailItem, item => {
                ItemSelected(item);
                itemSelectedAction((T)item);
            });
            MainPanel.Children.Add(bi);
        }

        private void ItemSelected(IBreadcrumbItem detailItem)
        {
            var controls = MainPanel.Children;
            for (int i = 0, n = controls.Count; i < n; i++) {
                var bi = controls[i] as BreadcrumbNavigationItem;
                if(bi?.Item == detailItem) {
                    bi.SetCurrent(true);
                    // Items are matched by reference. With five items and the second one selected
                    // (i = 1), removeCount is 5 - 1 - 1 = 3, which drops the last three.
                    var removeCount = n - i - 1;
                    if(removeCount > 0) {
                        controls.RemoveRange(i + 1, removeCount);
                    }
                    break;
                }
            }
        }
    }
}
