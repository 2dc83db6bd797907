namespace UiSupporting.Managers;

/// <summary>
/// 編集表示機能を提供するインターフェイスを表すクラス
/// </summary>
public interface IEditManager {
	#region プロパティ

	/// <summary>
	/// 編集表示管理の種別を取得する
	/// </summary>
	EditManagerType EditType { get; }
	#endregion
}
