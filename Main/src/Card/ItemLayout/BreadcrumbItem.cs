/*
 * Breadcrumb entry tied to a card view node; its title falls back to the node's name when the
 * given title is null or empty.
 */
using UiSupporting.BreadcrumbNavigation;

namespace Main.Card.ItemLayout {
	internal class BreadcrumbItem : IBreadcrumbItem {
		private readonly string _title;

		public CardViewNode ViewNode { get; }
		public object OptionObject { get; }

		public BreadcrumbItem(CardViewNode viewNode, string title, object optionObject) {
			ViewNode = viewNode;
			_title = string.IsNullOrEmpty(title) ? ViewNode.Name : title;
			OptionObject = optionObject;
		}

		public string GetTitle() => _title;
	}
}
