/*
 * Shows one breadcrumb for a history detail item, as plain text while it is current or as a
 * hyperlink that hands the item to the supplied callback when clicked.
 */
using System;
using System.Windows;
using DataStructure;

namespace Main.DbHistory
{
    /// <summary>
    /// BreadcrumbNavigationItem.xaml の相互作用ロジック
    /// </summary>
    public partial class BreadcrumbNavigationItem
    {
        internal DbHistoryViewModel.DetailItem DetailItem { get; }

        internal BreadcrumbNavigationItem(DbHistoryViewModel.DetailItem detailItem, Action<DbHistoryViewModel.DetailItem> itemSelectedAction)
        {
            this.InitializeComponent();

            this.DetailItem = detailItem;

            // The handler captures this entry's detail item, so a click reports exactly it.
            this.LabelHyperlink.Click += (sender, args) => itemSelectedAction(detailItem);

            string title = detailItem.GetTitle();
            this.LabelTextBlock.Text = title;
            this.LabelHyperlink.Inlines.Add(title);

            // Starts as current; SetCurrent(false) swaps the text for the link panel.
            this.SetCurrent(true);
        }

        public void SetCurrent(bool b)
        {
            this.LabelTextBlock.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
            this.LinkPanel.Visibility = b ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
