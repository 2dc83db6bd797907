/*
 * Shows one breadcrumb entry either as plain text, when it is current, or as a hyperlink that
 * passes its item to the given callback. New entries start as current, so older entries stay
 * current until SetCurrent(false) is called on them.
 */
using System.Windows.Controls;

namespace UiSupporting.BreadcrumbNavigation {
	public partial class BreadcrumbNavigationItem : UserControl {
		internal BreadcrumbNavigationItem(
			 IBreadcrumbItem item, System.Action<IBreadcrumbItem> itemSelectedAction) {
			InitializeComponent();
			Item
				= item;
			this.LabelHyperlink.Click += (sender, args) => {
				itemSelectedAction(item);
			};
			string title = item.GetTitle();
			LabelTextBlock.Text = title;
			LabelHyperlink.Inlines.Add(title);
			SetCurrent(true);
		}

		public void SetCurrent(bool b) {
			LabelTextBlock.Visibility = b ? System.Windows.Visibility.Visible
					: System.Windows.Visibility.Collapsed;

			LinkPanel.Visibility = b ? System.Windows.Visibility.Collapsed
					: System.Windows.Visibility.Visible;
		}

		internal IBreadcrumbItem Item { get; }
	} // class
} // namespace
