namespace UiSupporting.Managers;

/// <summary>
/// 動作状態の変化を受け取るオブジェクトのインターフェイスを表すクラス
/// </summary>
public interface ISystemEventListener {
	#region メソッド

	/// <summary>
	/// システム状態の変化を検出したときに呼び出される
	/// </summary>
	/// <param name="type">システムイベント種別</param>
	void SystemEventOccurred(SystemEventType type);
	#endregion
}
