namespace UiSupporting.DataGrid;

/// <summary>
/// 一時ファイルデータサイズ分類
/// </summary>
public enum LocalItemSizeType : byte {
	/// <summary>
	/// 明示的なサイズ
	/// </summary>
	Explicit,
	/// <summary>
	/// 自動モード
	/// </summary>
	AutoMode,
	/// <summary>
	/// 明示的なサイズ（自動サイズと同値）
	/// </summary>
	ExplicitAutoSize,
	/// <summary>
	/// 不明
	/// </summary>
	Unknown,
}
