namespace UiSupporting.DataGrid;

/// <summary>
/// Members number from zero, so SystemDefault is this enum's default value.
/// </summary>
public enum DataGridFieldWidthType {
	/// <summary>
	/// システム既定
	/// </summary>
	SystemDefault,
	/// <summary>
	/// DB共通
	/// </summary>
	DbShared,
	/// <summary>
	/// テーブル共通（DBビューのみ）
	/// </summary>
	TableCommon,
	/// <summary>
	/// 個別
	/// </summary>
	Individual,
}
