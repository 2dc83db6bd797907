/*
 * Lets a filter condition pane show its popup for a given mouse element.
 */
using System.Windows;

namespace Main.Parts.Filter {
	internal interface IConditionPopupPane {
		void ShowPopup(DependencyObject mouseElement);
	}
}
