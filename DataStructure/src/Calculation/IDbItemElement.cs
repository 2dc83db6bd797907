namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算式のそれぞれの項目
    /// </summary>
    internal interface IDbItemElement
    {
        /// <summary>
        /// 前の項目
        /// </summary>
        IDbItemElement PreviousElement { get; set; }

        /// <summary>
        /// 次の項目
        /// </summary>
        IDbItemElement NextElement { get; set; }

        /// <summary>
        /// 入力用テキスト
        /// </summary>
        string InputText { get; }

        /// <summary>
        /// 表示用テキスト
        /// </summary>
        string DisplayText { get; }

        /// <summary>
        /// 保存用テキスト
        /// </summary>
        string SaveText { get; }

        /// <summary>
        /// フィールド取得
        /// </summary>
        IField Field { get; }

        /// <summary>
        /// セル情報の取得
        /// </summary>
        CellDataInfo GetCellInfo();

        /// <summary>
        /// この項目が属するレイヤー数を取得する
        /// </summary>
        int GetTotalLayer();

        /// <summary>
        /// 計算用の値を取得する
        /// </summary>
        ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info);

        /// <summary>
        /// 関連レコード情報の取得
        /// </summary>
        void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info);

        /// <summary>
        /// 入力完了
        /// </summary>
        void Completed(DbItemOption option);
    }
}
