using CommonData;

namespace Cti.Com
{
    /// <summary>
    /// アロハで設定できる電話機の種類
    /// </summary>
    public enum AlohaPhoneKind
    {
        /// <summary>
        /// 指定なし
        /// </summary>
        [Name("指定なし(アロハで設定)")]
        None = 0,

        /// <summary>
        /// ナンバーディスプレイ対応電話機
        /// </summary>
        [Name("ナンバーディスプレイ対応電話機")]
        NumberDisplay = 1,

        /// <summary>
        /// ナンバーディスプレイ非対応電話機
        /// </summary>
        [Name("ナンバーディスプレイ非対応電話機")]
        NotNumberDisplay = 2,
    }
}
