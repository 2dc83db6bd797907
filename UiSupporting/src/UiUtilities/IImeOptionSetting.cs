namespace UiSupporting.UiUtilities;

/// <summary>
/// IMEチェック設定共通インターフェイスを表すクラス
/// </summary>
public interface IImeOptionSetting {
	#region プロパティ

	/// <summary>
	/// IMEの状態を自動更新するかどうかを表す値を取得する
	/// </summary>
	bool UseImeAutoMode { get; }
	#endregion
}
