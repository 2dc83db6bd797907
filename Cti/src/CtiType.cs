using CommonData;
using UtilitiesLib.Basic;

namespace Cti
{
    /// <summary>
    /// CTI種類
    /// </summary>
    public enum CtiType
    {
        /// <summary>
        /// Values are not in declaration order; AlohaND5 is 8, so keep each number fixed when
        /// adding members.
        /// </summary>
        [Name(" ")]
        [Sign("-")]
        None = 0,

        /// <summary>
        /// アロハND3
        /// </summary>
        [Name("アロハND3")]
        [Sign("A3")]
        AlohaND3 = 1,

        /// <summary>
        /// アロハND4
        /// </summary>
        [Name("アロハND4/USB")]
        [Sign("A4")]
        AlohaND4 = 2,

        /// <summary>
        /// アロハND5/ND6
        /// </summary>
        [Name("アロハND5/6")]
        [Sign("A5")]
        AlohaND5 = 8,

        /// <summary>
        /// ひかりルーター接続
        /// </summary>
        [Name("ひかりルーター")]
        [Sign("H")]
        Hikari = 5,

        /// <summary>
        /// INSメイトV30
        /// </summary>
        [Name("INSメイトV30Slim")]
        [Sign("I")]
        InsMate = 4,

        /// <summary>
        /// 携帯電話
        /// </summary>
        [Name("携帯電話")]
        [Sign("K")]
        Keitai = 3,

        /// <summary>
        /// SIP連携
        /// </summary>
        [Name("SIP汎用")]
        [Sign("S")]
        SIP = 6,

        /// <summary>
        /// シミュレータ
        /// </summary>
        [Name("シミュレータ")]
        [Sign("*")]
        Simulator = 7,

        /// <summary>
        /// ひかり電話(メタル) SIP連携
        /// </summary>
        [Name("ひかり電話(メタル)")]
        [Sign("HM")]
        HikariMetal = 9,

        /// <summary>
        /// モニター (着信数に数えない)
        /// </summary>
        Monitoring = 10,

        /// <summary>
        /// TAPIサーバーの内線
        /// </summary>
        TapiServerExtention = 11,

        /// <summary>
        /// その他 (機器の追加メニューに出さない。どの機器・設定も使わない値)
        /// </summary>
        Other = 12,

        // Names the callers use for members above. The value is what settings store, so each
        // keeps the value (and the attributes) of the member it stands for.

        [Name(" ")]
        [Sign("-")]
        Uninitialized = None,

        [Name("ひかりルーター")]
        [Sign("H")]
        FlatRate01 = Hikari,

        [Name("アロハND5/6")]
        [Sign("A5")]
        Aloha = AlohaND5,

        [Name("シミュレータ")]
        [Sign("*")]
        Tel = Simulator,
    }
}
