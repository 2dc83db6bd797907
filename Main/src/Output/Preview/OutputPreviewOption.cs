namespace Main.Output.Preview
{
    /// <summary>
    /// 出力プレビューのオプション。
    /// </summary>
    public class OutputPreviewOption
    {
        /// <summary>
        /// ラベルの出力開始位置と向き (null なら既定)
        /// </summary>
        public CellDataExtractor.LabelArgs LabelArgs { get; set; }

        /// <summary>
        /// 印刷位置 横 (mm)。プリンター出力のときだけ設定される。
        /// </summary>
        public double BasePositionX { get; set; }

        /// <summary>
        /// 印刷位置 縦 (mm)。プリンター出力のときだけ設定される。
        /// </summary>
        public double BasePositionY { get; set; }
    }
}
