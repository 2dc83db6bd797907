namespace UiSupporting.ConditionalFormatting;

/// <summary>
/// 条件付き書式の書式設定種類
/// </summary>
public enum FormattingType {
	/// <summary>
	/// 前景色
	/// </summary>
	Foreground,
	/// <summary>
	/// 背景色
	/// </summary>
	Background,
}
