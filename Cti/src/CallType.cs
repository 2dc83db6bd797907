namespace Cti
{
    /// <summary>
    /// 電話の呼び出しの種類
    /// </summary>
    public enum CallType
    {
        /// <summary>
        /// 通常
        /// </summary>
        Normal = 0,

        /// <summary>
        /// ひかり電話の場合
        /// </summary>
        PrivateCall,

        /// <summary>
        /// 公衆電話の場合
        /// </summary>
        CoinBox,

        /// <summary>
        /// ナンバーディスプレイ非対応の場合
        /// </summary>
        OfferIncapable,

        /// <summary>
        /// ほかのサービスによる通知が競合した場合
        /// </summary>
        ServiceConflict,

        /// <summary>
        /// 不明
        /// </summary>
        Unknown
    }
}
