/*
 * Item selection view: a list raising property-change events, exposing its records, a help message
 * item, closing, and an all-checked notification.
 */
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;

namespace Main.Parts.ItemSelection {
	public interface IItemSelectionView : IList, INotifyPropertyChanged {
		HelpMessageItem HelpMessageItem { get; set; }

		/// <summary>
		/// ウィンドウを閉じます。
		/// </summary>
		void Close();

		/// <summary>
		/// ビューが保持するリストを取得します。
		/// </summary>
		IList<IItemSelectionViewRecord> GetList();

		void NotifyAllMembersAreCheckedChanged();
	}
}
