using DataStructure;

namespace UiSupporting.DataGrid.FieldIdSelection;

/// <summary>
/// テーブルを保持するオブジェクトのインターフェイスを表すクラス
/// </summary>
public interface ITableHolder {
    #region プロパティ

    /// <summary>
    /// 保持しているテーブルを取得する
    /// </summary>
    ITable Table { get; }
    #endregion
}
