using DataStructure;

namespace UiSupporting.DataGrid.TableLink;

/// <summary>
/// テーブルリンクフィールドのデータエレメント要素のインターフェイスを表すクラス
/// </summary>
public interface IFieldElementContainer {
    #region プロパティ

    /// <summary>
    /// 複数の値を扱うことができるかどうかを示す値を取得する
    /// </summary>
    bool IsMultiValue { get; }
    /// <summary>
    /// 空でないかどうかを示す値を取得する
    /// </summary>
    bool IsNotEmpty { get; }
    /// <summary>
    /// 属するデータベースを取得する
    /// </summary>
    IDatabase Db { get; }
    /// <summary>
    /// リンクするテーブルを取得する
    /// </summary>
    ITable LinkTable { get; }
    /// <summary>
    /// リストアイテム（値一覧）管理オブジェクトを取得する
    /// </summary>
    ValueList.ValueListItemsManager ValueListItemsManager { get; }
    /// <summary>
    /// アプリケーションの動作でよく利用する機能をまとめたオブジェクトを取得する
    /// </summary>
    UiGlobal UiGlobal { get;  }
    /// <summary>
    /// レコード要素を取得するためのデリゲートが存在するかどうかを示す値を取得する
    /// </summary>
    bool HasViewRootRecordGetter { get; }
    #endregion

    #region メソッド

    /// <summary>
    /// フィールドの値を取得する
    /// </summary>
    /// <param name="ids">値を取得するレコードのレコードID配列</param>
    /// <returns>フィールドの値</returns>
    TableLinkFieldValue GetValue(RecordId[] ids);
    /// <summary>
    /// 値が読み取り専用かどうかを示す値を取得する
    /// </summary>
    /// <param name="isAdding">追加行かどうかを示す値</param>
    /// <returns>値が読み取り専用かどうかを示す値</returns>
    bool IsReadOnly(bool isAdding);
    /// <summary>
    /// レコード要素を取得する
    /// </summary>
    /// <returns>レコード要素</returns>
    ViewRootRecord GetViewRootRecord();
    #endregion
}
