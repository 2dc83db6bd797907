/*
 * Selectable record: fixed name and deleted flag, settable checked and hidden flags.
 */
namespace Main.Parts.ItemSelection {
	public interface IItemSelectionViewRecord {
		string Name { get; }
		bool IsChecked { get; set; }
		bool IsDeleted { get; }

		/// <summary>
		/// 非表示のアイテムか
		/// </summary>
		bool IsHidden { get; set; }
	}
}
