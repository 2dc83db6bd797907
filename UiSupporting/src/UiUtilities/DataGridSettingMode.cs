namespace UiSupporting.UiUtilities;

/// <summary>
/// データグリッドの設定状態
/// </summary>
public enum DataGridSettingMode {
	/// <summary>
	/// ベース
	/// </summary>
	Base,
	/// <summary>
	/// セル変更中
	/// </summary>
	Change,
	/// <summary>
	/// セル編集中
	/// </summary>
	Edit,
	/// <summary>
	/// セル選択中
	/// </summary>
	Select,
	/// <summary>
	/// 参照
	/// </summary>
	View,
}
