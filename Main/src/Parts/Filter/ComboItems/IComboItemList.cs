/*
 * Combo item list that can rebuild, optionally forced, or re-evaluate while keeping the given
 * selected values.
 */
using System.Collections;
using System.Collections.Generic;

namespace Main.Parts.Filter.ComboItems {
	public interface IComboItemList : IEnumerable {
		/// <param name="selectedItems">
		/// 最終的な選択状態を取ることになる値。
		/// </param>
		void Update(bool forced, ICollection<object> selectedItems);

		/// <summary>
		/// 現在の選択状態を維持した状態で再評価を行う。
		/// </summary>
		void Refresh(ICollection<object> selectedItems);
	}
}
