namespace DataStructure
{
    /// <summary>
    /// レコードのインターフェイス
    /// </summary>
    public interface IRecord 
    {
        /// <summary>
        /// バンド
        /// </summary>
        IBand Band { get; }

        /// <summary>
        /// 親のテーブル
        /// </summary>
        IChildTable Parent { get; }

        /// <summary>
        /// フィールドの値を取得
        /// </summary>
        /// <param name="fieldId">フィールドID</param>
        /// <returns>フィールドの値</returns>
        object GetCell(FieldId fieldId, bool rawMode = false);

        /// <summary>
        /// フィールドに値を設定
        /// </summary>
        /// <param name="fieldId">フィールドID</param>
        /// <param name="value">値</param>
        void SetCell(FieldId fieldId, object value);

        /// <summary>
        /// 子テーブルを取得
        /// </summary>
        /// <param name="bandId">バンドID</param>
        /// <returns>子テーブル</returns>
        IChildTable GetChildTable(BandId bandId);
    }
}
