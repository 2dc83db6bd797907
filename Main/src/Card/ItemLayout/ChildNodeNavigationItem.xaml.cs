/*
 * User control that shows a title as a hyperlink and runs the given callback each time the link is
 * clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.ItemLayout
{
    /// <summary>
    /// ChildNodeNavigationItem.xaml の相互作用ロジック
    /// </summary>
    public partial class ChildNodeNavigationItem : UserControl
    {
        public ChildNodeNavigationItem(string title, Action itemSelectedAction)
        {
            InitializeComponent();

            LabelHyperlink.Inlines.Add(title);
            LabelHyperlink.Click += (a, b) => itemSelectedAction.Invoke();
        }
    }
}
