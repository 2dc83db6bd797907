/*
 * Pairs a typed value with the text shown for it in a combo.
 */
namespace Main.Parts.Filter.ComboItems {
	public interface IComboItem<T> {
		T Value { get; set; }
		string DisplayText { get; set; }
	}
}
