using CommonData;

namespace UiSupporting.DataGrid;

/// <summary>
/// レコードの位置
/// </summary>
public enum RecordPosition {
	/// <summary>
	/// 指定なし
	/// </summary>
	[Name("指定なし")]
	None,
	/// <summary>
	/// 先頭行
	/// </summary>
	[Name("先頭行")]
	First,
	/// <summary>
	/// 末尾行
	/// </summary>
	[Name("末尾行")]
	Last,
	/// <summary>
	/// 追加行
	/// </summary>
	[Name("追加行")]
	Add,
}
