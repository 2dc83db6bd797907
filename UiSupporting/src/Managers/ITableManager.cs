using DataStructure;

namespace UiSupporting.Managers;

/// <summary>
/// テーブル管理機能の提供インターフェイスを表すクラス
/// </summary>
public interface ITableManager : IUiEditManager, IUiManager, IDataCommittable, IDataEditable {
	#region メソッド

	/// <summary>
	/// フィールド詳細情報画面を表示する
	/// </summary>
	/// <param name="tableId">表示するテーブルのテーブルID</param>
	/// <param name="fieldId">表示時に選択状態にするフィールドのフィールドID</param>
	void OpenFieldDefinition(TableId tableId, FieldId? fieldId = null);
	#endregion
}
