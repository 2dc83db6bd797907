namespace UiSupporting.UserControls;

/// <summary>
/// ホバーポップアップキー状態受信インターフェイスを表すクラス
/// </summary>
public interface IHoverPopupKeyStateListener {
    #region メソッド

    /// <summary>
    /// ホバーポップアップを非表示にするキーの押下状態が変わったときに呼ばれるメソッド
    /// </summary>
    /// <param name="isHideKeyOn">ホバーポップアップを非表示にするキーが押されているかどうかを示す値</param>
    void KeyStateChanged(bool isHideKeyOn);
    #endregion
}
