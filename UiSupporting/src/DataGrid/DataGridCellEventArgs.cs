/*
 * Carries a cell event's displayed record, its field and the grid cell to handlers; the record can
 * be the new-record row as well as a stored one.
 */
using System;
using DataStructure;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid {
	/// <summary>Cellでのイベント時のEventArgs</summary>
	public class DataGridCellEventArgs : EventArgs {
		/// <summary>実際に表示しているレコード(newRecord等)</summary>
		public IViewRecord ViewRecord { get; }
		/// <summary>選択したDbField</summary>
		public IField DbField { get; }
		/// <summary>選択したCell</summary>
		public Cell Cell {get;}

		public DataGridCellEventArgs(IViewRecord viewRecord, IField dbField, Cell cell) {
			ViewRecord = viewRecord;
			DbField = dbField;
			Cell = cell;
		}
	}
}
