/*
 * Tells a cell button whether its row is the new-record row.
 */
using System.Windows.Controls.Primitives;

namespace UiSupporting.DataGrid {
	/// <summary>ボタン用のFieldLayoutのContext情報</summary>
	public class CellButtonContext {
		/// <summary>新規を追加するボタンかどうか返します</summary>
		public bool IsNewRecord { get; }

		public CellButtonContext(ViewRootRecord viewRootRecord) {
			// 新規レコードで表示している場合は明示的に指定
			IsNewRecord = viewRootRecord?.IsNewRecord ?? true;
		}
	}
}
