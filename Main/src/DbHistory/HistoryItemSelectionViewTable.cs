/*
 * Holds the rows of the item-selection popup and keeps a set of checked rows in step with each
 * row's IsChecked. After a change it pushes the checked values and their names into the combo
 * editor and reruns the history window's filter. Rows report through RecordCheckChanged.
 * AllMembersAreChecked summarises the visible rows, and its setter checks them all inside a
 * non-reentrant block and then updates once. Close drops the window, the combo and all rows.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Infragistics.Windows.Editors;

using Main.Parts.ItemSelection;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.DbHistory {
	public class HistoryItemSelectionViewTable<T>:
		List<HistoryItemSelectionViewRecord<T>>, IHistoryItemSelectionViewTable {
		DbHistoryWindow _historyWindow;
		ComboContainer<T> _combo;

		/// <summary>
		/// Checked rows, seeded by SetRecords and kept current by RecordCheckChanged; Updated sorts
		/// them by Number before display.
		/// </summary>
		readonly HashSet<HistoryItemSelectionViewRecord<T>> _checkedRecordSet =
			new HashSet<HistoryItemSelectionViewRecord<T>>();

		readonly NonReentrantBlock _changedBlock = new NonReentrantBlock();


		public HelpMessageItem HelpMessageItem { get; set; }

		/// <summary>
		/// Tri-state over non-hidden rows: true or false when all agree, null as soon as two
		/// differ, false when no row is visible; e.g. visible rows checked, unchecked, checked
		/// gives null.
		/// </summary>
		public bool? AllMembersAreChecked {
			get {
				bool? isChecked = null;
				foreach(var record in this) {
					if(record.IsHidden) {
						continue;
					}

					if(!isChecked.HasValue) {
						isChecked = record.IsChecked;
						continue;
					}

					if(isChecked.Value != record.IsChecked) {
						// アイテムに不整合
						return null;
					}
				}
				return isChecked ?? false;
			}
			set {
				if(!value.HasValue) {
					// ユーザーは False もしくは True しか指定できない
					return;
				}

				using(this._changedBlock.Guard()) {
					var isChecked = value.Value;
					foreach(var record in this) {
						if(record.IsHidden) {
							continue;
						}

						record.IsChecked = isChecked;
					}
				}
				// Runs once after the loop, so a bulk change refreshes the combo and filter a
				// single time.
				Updated();
			}
		}


		public HistoryItemSelectionViewTable(DbHistoryWindow historyWindow, ComboContainer<T> combo) {
			_historyWindow = historyWindow;
			_combo = combo;
		}

		/// <summary>
		/// Appends rows and renumbers every row from 1 in list order. Rows already checked enter
		/// the checked set here without triggering Updated.
		/// </summary>
		public void SetRecords(IEnumerable<HistoryItemSelectionViewRecord<T>> records) {
			this.AddRange(records);
			var number = 0;
			foreach(var record in this) {
				record.ViewTable = this;
				record.Number = ++number;
				if (record.IsChecked) {
					_checkedRecordSet.Add(record);
				}
			}
		}

		public IList<IHistoryItemSelectionViewRecord> GetList() {
			return this.Cast<IHistoryItemSelectionViewRecord>().ToArray();
		}

		public void RecordCheckChanged(HistoryItemSelectionViewRecord<T> record) {
			if (record.IsChecked) {
				_checkedRecordSet.Add(record);
			} else {
				_checkedRecordSet.Remove(record);
			}

			// The set bookkeeping above happens on every change. The notify-and-update step goes
			// through the block that the AllMembersAreChecked setter holds during a bulk change,
			// and that setter calls Updated itself afterwards.
			this._changedBlock.Run(() => {
				RecordCheckChangedInternal(record);
			});
		}

		void RecordCheckChangedInternal(HistoryItemSelectionViewRecord<T> record) {
			NotifyAllMembersAreCheckedChanged();
			Updated();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyAllMembersAreCheckedChanged() {
			OnPropertyChanged(nameof(this.AllMembersAreChecked));
		}


		void Updated() {
			// E.g. rows numbered 3 and 1 checked in that order give [1, 3], so the combo text
			// follows list order rather than click order.
			var recordList = _checkedRecordSet.OrderBy(r => r.Number).ToArray();
			SetComboValue(_combo, recordList);
			// After Close the window reference is null, so no filter runs.
			_historyWindow?.RunFilter();
		}

		public static void SetComboValue(ComboContainer<T> combo, HistoryItemSelectionViewRecord<T>[] records) {
			var displayText = ItemSelectionUtility.GetDisplayText(records, r => r.Name);
			var valueSet = new HashSet<T>(records.Select(r => r.Value));
			combo.SetValueSet(valueSet, displayText);
		}

		public void Close() {
			_historyWindow = null;
			_combo = null;
			_checkedRecordSet.Clear();
			Clear();
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
