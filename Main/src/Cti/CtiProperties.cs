/*
 * Enums for CTI settings: connection state, popup font sizes and the rule for when the popup
 * opens.
 */
using CommonData;
using Main.Cti.Popup;

namespace Main.Cti
{
    public enum CtiConnectionStatus
    {
        [Name("未設定")] NoSetting,
        [Name("接続中")] Connected,
        [Name("接続エラー")] HasError,
        [Name("切断")] Disconnected,
    }

    public enum FontSizeOption
    {
        /// <summary>
        /// Each member's value is its size number, from 9 up to 44, so casting to int yields it
        /// directly.
        /// </summary>
        [Name("微小")] VerySmall = 9,
        [Name("小")] Small = 12,
        [Name("中")] Medium = 16,
        [Name("大")] Large = 22,
        [Name("特大")] ExtraLarge = 30,
        [Name("超特大")] SuperLarge = 44,
    }

    public enum BrirarelPopupOpening
    {
        [Name("常に開く")] AlwaysOpen,
        [Name("自動でカスタム通知する場合は開く")] WhenCustomNotify,
        [Name("自動でカスタム通知しない場合は開く")] WhenNotCustomNotify,
        [Name("開かない（自動通知のみ）")] NotOpen,
    }

}
