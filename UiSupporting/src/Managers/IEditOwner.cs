namespace UiSupporting.Managers;

/// <summary>
/// 編集表示の所有者に要求されるインターフェイスを表すクラス
/// </summary>
public interface IEditOwner {
	#region メソッド

	/// <summary>
	/// 編集画面を閉じたときの処理
	/// </summary>
	/// <param name="manager">編集画面を管理するオブジェクト</param>
	/// <param name="args">編集画面が閉じられるときのイベント引数</param>
	void EditorClosed(IEditManager manager, EditDialogClosedEventArgs args);
	#endregion
}
