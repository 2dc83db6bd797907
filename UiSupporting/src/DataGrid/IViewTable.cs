using DataStructure;
using DataStructure.Sorting;

namespace UiSupporting.DataGrid;

/// <summary>
/// 表示テーブルのインターフェイスを表すクラス
/// </summary>
public interface IViewTable {
    #region メソッド

    /// <summary>
    /// ソートを実行する
    /// </summary>
    /// <param name="bandId">ソートするバンドのID</param>
    /// <param name="sortingFields">並び替えを行う要素</param>
    void Sort(BandId bandId, SortingField[] sortingFields);
    #endregion
}
