using DataStructure;

namespace UiSupporting.Managers;

/// <summary>
/// レコード選択画面の管理機能インターフェイスを表すクラス
/// </summary>
public interface IRecordSelectionManager : IUiManager {
	#region メソッド

	/// <summary>
	/// 引数のテーブルに対応するレコード選択画面を取得する
	/// </summary>
	/// <param name="id">対象テーブルのテーブルID</param>
	/// <returns>対象テーブルのレコード選択画面</returns>
	IRecordSelectionWindow GetWindow(TableId id);
	#endregion
}
