using CommonData;

namespace DataStructure
{
    /// <summary>
    /// 値の入力方法で許可するもの
    /// </summary>
    public enum ManualInputAllowingType
    {
        /// <summary> 手入力許可 </summary>
        [Name("手入力許可")] Allow,
        /// <summary> 追加時は手入力禁止 </summary>
        [Name("追加時は手入力禁止")] NotAllowWhenAdd,
        /// <summary> 更新時は手入力禁止 </summary>
        [Name("更新時は手入力禁止")] NotAllowWhenUpdate,
        /// <summary> 手入力禁止 </summary>
        [Name("手入力禁止")] NotAllow,
    }

    /// <summary>
    /// フィールドのIME設定。他の言語になった場合は設定値のみなので挙動には影響しない。
    /// </summary>
    public enum ImeMode
    {
        /// <summary> 自動 </summary>
        [Name("自動")] Auto,
        /// <summary> 制御なし </summary>
        [Name("制御なし")] None,
        /// <summary> オン </summary>
        [Name("オン")] ImeOn,
        /// <summary> オフ </summary>
        [Name("オフ")] ImeOff,
        /// <summary> ひらがな </summary>
        [Name("ひらがな")] Hiragana,
        /// <summary> 全角カタカナ </summary>
        [Name("全角カタカナ")] ZenkakuKatakana,
        /// <summary> 半角カタカナ </summary>
        [Name("半角カタカナ")] HankakuKatakana,
        /// <summary> 全角英数 </summary>
        [Name("全角英数")] ZenkakuAlphanumeric,
        /// <summary> 半角英数 </summary>
        [Name("半角英数")] HankakuAlphanumeric,
    }

    /// <summary>
    /// 値の種類
    /// </summary>
    public enum ValueKind
    {
        /// <summary> なし </summary>
        [Name("")] None,
        /// <summary> 今日 </summary>
        [Name("今日")] Today,
        /// <summary> 現時刻 </summary>
        [Name("現時刻")] Now
    }

    /// <summary>
    /// 機能種別
    /// </summary>
    public enum FunctionButtonType
    {
        /// <summary> なし </summary>
        [Name("なし")] None,
        /// <summary> 地図を開く (住所向け) </summary>
        [Name("地図を開く (住所向け)")] Map,
        /// <summary> ブラウザで開く (URL向け) </summary>
        [Name("ブラウザで開く (URL向け)")] Browser,
        /// <summary> アプリで開く (パス向け) </summary>
        [Name("アプリで開く (パス向け)")] App,
        /// <summary> メーラーを起動 (Eメール向け) </summary>
        [Name("メーラーを起動 (Eメール向け)")] Mailer,
    }

    /// <summary>
    /// フィールドのインターフェイス
    /// </summary>
    public interface IField : ICellValueType,  ICellValueFormat
    {
        /// <summary>
        /// バンド
        /// </summary>
        IBand Band { get; }

        /// <summary>
        /// ID
        /// </summary>
        FieldId Id { get; }

        /// <summary>
        /// フィールド名
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// 表示書式の直接設定がない場合はfalseを返す。
        /// </summary>
        bool IsFormatDirect { get; }

        /// <summary>
        /// 表示書式情報
        /// 非null(実データ型は計算のみ)
        /// </summary>
        ICellValueFormat CellValueFormatDirect { get; set; }

        /// <summary>
        /// 郵便番号入力のための詳細情報
        /// </summary>
        ZipCodeDetail ZipCodeDetail { get; set; }

        /// <summary>
        /// 必須かどうか
        /// </summary>
        bool IsNotEmpty { get; set; }

        /// <summary>
        /// 重複チェックするかどうか
        /// </summary>
        bool IsUniq { get; set; }

        /// <summary>
        /// 値リストID
        /// </summary>
        ValueListId ValueListId { get; set; }

        /// <summary>
        /// リンク情報
        /// </summary>
        LinkFieldInfo LinkInfo { get; set; }

        /// <summary>
        /// 初期値
        /// </summary>
        object InitialValue { get; set; }

        /// <summary>
        /// 初期値の種別
        /// </summary>
        ValueKind InitialKind { get; set; }

        /// <summary>
        /// 計算の自動入力
        /// </summary>
        CalculationAutoInputDefinition CalculationAutoInput { get; set; }

        /// <summary>
        /// 自動付番
        /// </summary>
        AutoNumberDefinition AutoNumber { get; set; }

        /// <summary>
        /// 手入力の許可
        /// </summary>
        ManualInputAllowingType AllowManualInput { get; set; }

        /// <summary>
        /// IMEモード
        /// </summary>
        ImeMode ImeMode { get; set; }

        /// <summary>
        /// 機能ボタン
        /// </summary>
        FunctionButtonType FunctionButton { get; set; }

        /// <summary>
        /// 計算式
        /// </summary>
        string CalculationFormula { get; set; }

        /// <summary>
        /// 計算式から参照しているフィールドIDのリスト。
        /// 計算式でなければ空のリストが返る。
        /// </summary>
        FieldId[] ReferencedFieldIds { get; }

    }
}
