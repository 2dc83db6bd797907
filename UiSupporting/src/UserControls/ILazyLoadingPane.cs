namespace UiSupporting.UserControls;

/// <summary>
/// 遅延ロードコンテンツペインのインターフェイスを表すクラス
/// </summary>
public interface ILazyLoadingPane {
    #region メソッド

    /// <summary>
    /// 値を取得する
    /// </summary>
    /// <returns>値を取得するオブジェクト</returns>
    object? GetTarget();
    #endregion
}
