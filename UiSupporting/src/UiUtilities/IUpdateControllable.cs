namespace UiSupporting.UiUtilities;

/// <summary>
/// 更新制御インターフェイスを表すクラス
/// </summary>
public interface IUpdateControllable {
    #region メソッド

    /// <summary>
    /// 作業開始を通知する
    /// </summary>
    void BeginUpdate();
    /// <summary>
    /// 作業終了を通知する
    /// </summary>
    void EndUpdate();
    #endregion
}
