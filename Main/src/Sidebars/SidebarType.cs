/*
 * Sidebar kinds: None (value 0) or the table list sidebar.
 */
namespace Main.Sidebars {
	public enum SidebarType {
		None,
		TableList,
	}
}
