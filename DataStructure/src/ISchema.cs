namespace DataStructure
{
    /// <summary>
    /// テーブルスキーマのインターフェイス
    /// </summary>
    public interface ISchema
    {
        /// <summary>
        /// テーブル
        /// </summary>
        ITable Table { get; }

        /// <summary>
        /// バージョン情報の取得
        /// </summary>
        long Age { get; }

        /// <summary>
        /// ルートバンドの取得
        /// </summary>
        IBand RootBand { get; }

        /// <summary>
        /// キャプションフィールド(テーブルを代表する名前に使用するフィールド)
        /// </summary>
        FieldId CaptionFieldId { get; set; }

        /// <summary>
        /// スキーマに含まれる全てのバンドID
        /// </summary>
        BandId[] GetAllBandIds();

        /// <summary>
        /// 指定のバンドを返す
        /// </summary>
        /// <param name="bandId">バンドID</param>
        IBand GetBand(BandId bandId);
        
        /// <summary>
        /// バンドを追加する
        /// 親子関係はバンド側から設定されている前提
        /// </summary>
        void AddBand(IBand band);

        /// <summary>
        /// RootBandからの構造でバンド組織を再構成する
        /// </summary>
        void ReconfigureBands();

        /// <summary>
        /// フィールドの取得
        /// </summary>
        /// <param name="fieldId">フィールドID</param>
        IField GetField(FieldId fieldId);

        /// <summary>
        /// 編集を開始する。開始済みの場合は何もしない。
        /// </summary>
        /// <returns>編集パートを返す</returns>
        ISchema Edit();
    }
}
