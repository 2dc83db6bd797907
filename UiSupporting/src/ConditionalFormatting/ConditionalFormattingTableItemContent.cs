using UiSupporting.ConditionFormula;

namespace UiSupporting.ConditionalFormatting {
	/// <summary>
	/// テーブル毎の条件付書式アイテムデータコンテイナ
	/// </summary>
	public class ConditionalFormattingTableItemContent {
		#region プロパティ
		/// <summary>有効か </summary>
		public bool IsEnabled { get; set; }
		/// <summary>条件付書式対象バンド(0:カレント)</summary>
		public int Band { get; set; }
		/// <summary>条件付き書式を下位層に適用するフラグ</summary>
		public bool ApplyToLowerLayer { get; set; }
		/// <summary>対象フィールドID</summary>
		public int Field { get; set; }
		/// <summary>書式設定条件</summary>
		public ConditionBundleContent Condition { get; set; }
		/// <summary>書式設定情報</summary>
		public CellFormatContent Format { get; set; }
		#endregion

	#region コンストラクタ　#
		/// <summary> 新規用です</summary>
		public ConditionalFormattingTableItemContent() {
		}

		#endregion
	}

	/// <summary>
	/// 全テーブル共通の条件付書式アイテムデータコンテイナ
	/// </summary>
	public class ConditionalFormattingCommonItemContent {
		#region プロパティ
		/// <summary>有効か </summary>
		public bool IsEnabled { get; set; }
		/// <summary>条件タイプ</summary>
		public DataConditionType ConditionType { get; set; }
		/// <summary>書式設定情報</summary>
		public CellFormatContent Format { get; set; }
		#endregion

		#region コンストラクタ　#
		/// <summary> 新規用です</summary>
		public ConditionalFormattingCommonItemContent() {
		}

		#endregion
	}

	/// <summary>
	/// 条件付書式の書式設定情報コンテイナ
	/// </summary>
	public class CellFormatContent {
		/// <summary>フォント書式</summary>
		public bool[] Font { get; set; }
		/// <summary>文字色（未設定の場合はnull、明示的に設定（初期値含む）の場合は数値）</summary>
		public uint? Foreground { get; set; }
		/// <summary>背景色（未設定の場合はnull、明示的に設定（初期値含む）の場合は数値）</summary>
		public uint? Background { get; set; }
	}
}
