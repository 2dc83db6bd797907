namespace UiSupporting.Managers;

/// <summary>
/// 表示の管理に利用されるオブジェクトのインターフェイスを表すクラス
/// </summary>
public interface IUiManager {
	#region メソッド

	/// <summary>
	/// 当該オブジェクトが管理する表示をすべて消去する
	/// </summary>
	void CloseAll();
	#endregion
}
