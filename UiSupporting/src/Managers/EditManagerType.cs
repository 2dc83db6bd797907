namespace UiSupporting.Managers;

/// <summary>
/// 編集表示管理の種別
/// </summary>
public enum EditManagerType {
	/// <summary>
	/// 複数値編集
	/// </summary>
	MultiValue,
	/// <summary>
	/// ロングテキスト編集
	/// </summary>
	LongText,
}
