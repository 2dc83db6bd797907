namespace UiSupporting.UserControls;

/// <summary>
/// ポップアップ矢印の方向を表すクラス
/// </summary>
public enum PopupArrow {
    /// <summary>
    /// 表示しない
    /// </summary>
    None,
    /// <summary>
    /// 左
    /// </summary>
    Left,
    /// <summary>
    /// 右
    /// </summary>
    Right,
}
