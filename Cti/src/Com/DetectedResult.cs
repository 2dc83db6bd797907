namespace Cti.Com
{
    /// <summary>
    /// COMポートの検出結果
    /// </summary>
    public class DetectedResult
    {
        public DetectedResult(CtiType ctiType, string result)
        {
            CtiType = ctiType;
            Result = result;
        }

        /// <summary>
        /// 検出したCTIタイプ (非対応は None)
        /// </summary>
        public CtiType CtiType { get; }

        /// <summary>
        /// 検出結果の表示文字列
        /// </summary>
        public string Result { get; }
    }
}
