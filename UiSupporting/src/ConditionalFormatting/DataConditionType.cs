namespace UiSupporting.ConditionalFormatting;

/// <summary>
/// 条件付き書式の条件設定種類
/// </summary>
public enum DataConditionType {
	/// <summary>
	/// 削除済み
	/// </summary>
	Deleted = 1,
	/// <summary>
	/// リンクエラー
	/// </summary>
	LinkError,
	/// <summary>
	/// 演算エラー
	/// </summary>
	CalculationError,
	/// <summary>
	/// 演算自動入力
	/// </summary>
	CalculationAutoInputting,
	/// <summary>
	/// 自動採番
	/// </summary>
	AutoNumberMark,
	/// <summary>
	/// 参照
	/// </summary>
	Reference,
	/// <summary>
	/// 手動入力不可
	/// </summary>
	NotAllowManualInput,
}
