/*
 * Callback interface notified when an item selection has been updated.
 */
namespace Main.Parts.ItemSelection {
	public interface IItemSelectionEventListener {
		void ItemSelectionUpdated();
	}
}
