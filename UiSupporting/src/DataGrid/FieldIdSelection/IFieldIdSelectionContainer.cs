using DataStructure;

namespace UiSupporting.DataGrid.FieldIdSelection;

/// <summary>
/// フィールドID選択ポップアップコンテナのインターフェイスを表すクラス
/// </summary>
public interface IFieldIdSelectionContainer {
    #region プロパティ

    /// <summary>
    /// ポップアップを取得または設定する
    /// </summary>
    FieldSelectionPopup Popup { get; set; }
    #endregion

    #region メソッド

    /// <summary>
    /// ポップアップに表示する値を取得する
    /// </summary>
    /// <param name="table">使用するテーブル</param>
    /// <param name="ids">対象フィールドのフィールドID配列</param>
    /// <returns>選択ポップアップに表示するフィールドの値</returns>
    FieldIdsValue GetValue(ITable table, FieldId[] ids);
    #endregion
}
