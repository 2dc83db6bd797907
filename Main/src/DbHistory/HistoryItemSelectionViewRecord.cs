/*
 * One check-box row in the history item picker: a named T value with deleted and hidden flags,
 * whose check changes are reported to its owning table.
 */
using UiSupporting.Mvvm;

namespace Main.DbHistory {
	public class HistoryItemSelectionViewRecord<T>:AbstractViewModel, IHistoryItemSelectionViewRecord {
		bool _isChecked;

		public HistoryItemSelectionViewTable<T> ViewTable { get; set; }

		public int Number { get; set; }
		public bool IsDeleted { get; set; }
		public bool IsHidden { get; set; }
		public string Name { get; set; }

		public bool IsChecked {
			get {
				return this._isChecked;
			}
			set {
				// The table is notified only when SetValue reports an actual change; ViewTable
				// stays null until SetRecords assigns it.
				if (base.SetValue(ref this._isChecked, value)) {
					this.ViewTable?.RecordCheckChanged(this);
				}
			}
		}

		public T Value { get; set; }
	}
}
