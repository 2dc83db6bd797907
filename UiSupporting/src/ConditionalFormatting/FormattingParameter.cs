/*
 * Holds the formatting inputs for one column. The field, which may be null, and the formatting
 * type are fixed at construction. The current formatting set and the runner built from it are
 * filled in later by other code.
 */
using DataStructure;
using DataStructure.Permissions;
using UiSupporting.DataGrid;

namespace UiSupporting.ConditionalFormatting {
	/// <summary>
	/// 条件付書式のパラメータです
	/// </summary>
	internal class FormattingParameter {
		#region 初期化済フィールド
		/// <summary>対象列(nullの場合は該当無し、T_表示専用)</summary>
		public IField Field { get; }
		/// <summary>書式適用状態(セル、行、または背景)</summary>
		public FormattingType FormattingType { get; }
		#endregion

		#region 未初期化フィールド
		/// <summary>現在表示しているセットをキャッシュしたもの</summary>
		internal ConditionalFormattingSet CurrentSet { get; set; }
		/// <summary>条件ランナー(CurrentSetを元に作る)</summary>
		internal FormattingRunner Runner { get; set; }
		#endregion

		public FormattingParameter(IField field, FormattingType formattingType) {
			Field = field;
			FormattingType = formattingType;
		}
	}
}
