namespace Cti.Com
{
    /// <summary>
    /// ポートの種類
    /// </summary>
    public enum PortType
    {
        /// <summary>
        /// Default before the port kind is known.
        /// </summary>
        None = 0,

        /// <summary>
        /// Pnpで認識できたポート。アロハ系ND3,ND4,ND5を想定
        /// </summary>
        PnPEntity,

        /// <summary>
        /// モデム認識できたポート。携帯など。
        /// </summary>
        POTSModem
    }
}
