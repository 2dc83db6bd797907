namespace DataStructure
{
    /// <summary>
    /// スキーマのチェック項目の種類
    /// </summary>
    public enum SchemaErrorType
    {
        /// <summary>
        /// キャプションフィールドが設定されていない
        /// </summary>
        NoCaptionField,

        /// <summary>
        /// キャプションフィールドにエラーがある
        /// </summary>
        CaptionFieldError,

        /// <summary>
        /// バンド名が空
        /// </summary>
        EmptyBandName,

        /// <summary>
        /// フィールド名が空
        /// </summary>
        EmptyFieldName,

        /// <summary>
        /// バンド名が重複している
        /// </summary>
        DuplicatedBandName,

        /// <summary>
        /// フィールド名が重複している
        /// </summary>
        DuplicatedFieldName,

        /// <summary>
        /// バンドにフィールドがない
        /// </summary>
        NoFieldInBand,

        /// <summary>
        /// データ型と書式の不整合
        /// </summary>
        DataFormatError,

        /// <summary>
        /// 計算の自動入力タイミングが計算のデータ型で指定できない
        /// </summary>
        NotSupportedCalculationAutoInput,

        /// <summary>
        /// フィールドに対応していない自動付番が設定された
        /// </summary>
        NotSupportedAutoNumber,

        /// <summary>
        /// フィールドに自動番号の設定&複数値が設定された
        /// </summary>
        MultiValueWithAutoNumber,

        /// <summary>
        /// フィールドに自動番号の設定&値リストが設定された
        /// </summary>
        ValueListWithAutoNumber,

        /// <summary>
        /// フィールドの実データ型がリンクの場合に複数値が記述された
        /// </summary>
        MultiValueInLinkType,

        /// <summary>
        /// ソースフィールドが指定されていない
        /// </summary>
        NoSourceField,

        /// <summary>
        /// ソースフィールドの値の型が計算になっている
        /// </summary>
        SourceFieldIsCalculated,

        /// <summary>
        /// ソースフィールドに複数値の定義がされている
        /// </summary>
        SourceFieldIsMultiValue,

        /// <summary>
        /// リンクキーが存在しない
        /// </summary>
        NoLinkField,

        /// <summary>
        /// リンクキーの値の型が計算になっている
        /// </summary>
        LinkFieldIsCalculated,

        /// <summary>
        /// リンクキーにユニーク設定されていない
        /// </summary>
        LinkFieldIsNotUniq,

        /// <summary>
        /// リンクの値とソースフィールドの値がデータ型不一致
        /// </summary>
        LinkDataTypeMismatch,

        /// <summary>
        /// 参照フィールドの値の型が計算になっている
        /// </summary>
        RefFieldIsCalculated,

        /// <summary>
        /// 参照フィールドにユニーク設定されていない
        /// </summary>
        RefFieldIsNotUniq,

        /// <summary>
        /// リンクの値と参照フィールドの値がデータ型不一致
        /// </summary>
        RefFieldDataTypeMismatch,

        /// <summary>
        /// 計算の値が空の計算式
        /// </summary>
        EmptyCalculationFormula,

        /// <summary>
        /// 計算式の構文に誤りがある
        /// </summary>
        CalculationFormulaError,

        /// <summary>
        /// 循環参照が発生
        /// </summary>
        CircularReference,
    }
}
