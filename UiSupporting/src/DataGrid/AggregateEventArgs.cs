/*
 * Passes the field and aggregate type of a finished aggregation to event handlers; both are fixed
 * at construction.
 */
using System;
using DataStructure;
using DataStructure.Aggregate;

namespace UiSupporting.DataGrid {
	/// <summary>AggregateSummaryでの集計完了イベントのEventArgs</summary>
	public class AggregateEventArgs : EventArgs {
		/// <summary>フィールド</summary>
		public IField Field { get; }
		/// <summary>集計タイプ</summary>
		public AggregateType Type { get; }

		public AggregateEventArgs(IField field, AggregateType type) {
			Field = field;
			Type = type;
		}
	}
}
