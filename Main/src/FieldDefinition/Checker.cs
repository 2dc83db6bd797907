/*
 * Builds schema-validation errors for field definitions. Checker turns each kind of problem into a
 * CheckError with a fixed message. IsPreparation switches the empty-name and duplicate-name
 * messages to wording that asks the user to fix names first. CheckError carries the message
 * together with the band, field and field key name involved. GetActiveInfo turns those into an
 * ActiveInfo so the editor can move focus to the offending spot.
 */
namespace Main.FieldDefinition
{
    /// <summary>
    /// スキーマチェック
    /// </summary>
    internal class Checker
    {
        /// <summary>
        /// 準備であるか
        /// </summary>
        public bool IsPreparation { get; }

        #region MPath

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="isPreparation"></param>
        public Checker(bool isPreparation = false)
        {
            // IsPreparation only changes the wording in EmptyFieldName and DuplicatedFieldName;
            // the other messages are the same in both modes.
            IsPreparation = isPreparation;
        }

        #endregion

        /// <summary>
        /// 空の階層名エラー
        /// </summary>
        public CheckError EmptyGroupName(DefViewBand viewBand)
        {
            // Errors that concern a whole band carry only the band, so focus goes back to that
            // band alone.
            return new CheckError("階層名を指定して下さい。", viewBand);
        }

        /// <summary>
        /// フィールド存在しエラー
        /// </summary>
        public CheckError NoField(DefViewBand viewBand)
        {
            return new CheckError("フィールドを１つ以上定義して下さい。", viewBand);
        }

        /// <summary>
        /// 代表フィールド設定エラー
        /// </summary>
        public CheckError NoCaptionField(DefViewBand viewBand)
        {
            return new CheckError("代表フィールドを決めて下さい。代表フィールドは表示の代表に使われます。", viewBand);
        }

        /// <summary>
        /// 空のフィールド名エラー
        /// </summary>
        public CheckError EmptyFieldName(DefViewBand viewBand, DefViewField viewField)
        {
            // In preparation mode the message asks the user to name the field before continuing,
            // instead of asking for a name directly.
            if (IsPreparation) return new CheckError("名前のないフィールドがあります。先に名前を付けて下さい。", viewBand, viewField);
            return new CheckError("フィールド名を指定して下さい。", viewBand, viewField);
        }

        /// <summary>
        /// 重複フィールド名エラー
        /// </summary>
        public CheckError DuplicatedFieldName(string name, DefViewBand viewBand, DefViewField viewField)
        {
            var m = $"フィールド名「{name}」が重複しています。";
            // The preparation wording puts the duplicated name after a line break, at the end of
            // the text rather than inside it.
            if (IsPreparation) m = $"名前が重複するフィールドがあります。\n先に重複をなくしてください：{name}";
            return new CheckError(m, viewBand, viewField);
        }

        /// <summary>
        /// 空設定エラー
        /// </summary>
        public CheckError EmptyFieldSetting(DefViewBand viewBand, DefViewField viewField, string fieldKeyName, string settingName)
        {
            var msg = $"設定を行って下さい：{settingName}";
            // The field key name is passed on so that GetActiveInfo can later point at the
            // specific cell holding the missing setting.
            return new CheckError(msg, viewBand, viewField, fieldKeyName);
        }

        /// <summary>
        /// 無効設定エラー
        /// </summary>
        public CheckError InvalidFieldSetting(DefViewBand viewBand, DefViewField viewField, string fieldKeyName, string settingName)
        {
            var msg = $"設定が正しくありません：{settingName}";
            // Same shape as EmptyFieldSetting; only the message differs.
            return new CheckError(msg, viewBand, viewField, fieldKeyName);
        }
    }

    /// <summary>
    /// スキーマチェックエラー
    /// </summary>
    internal class CheckError
    {
        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// バンド
        /// </summary>
        public DefViewBand ErrorViewBand { get; private set; }

        /// <summary>
        /// 項目
        /// </summary>
        public DefViewField ErrorViewField { get; private set; }

        /// <summary>
        /// 項目名
        /// </summary>
        public string ErrorFieldName { get; private set; }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="viewBand"></param>
        /// <param name="viewField"></param>
        /// <param name="fieldName"></param>
        public CheckError(string msg, DefViewBand viewBand, DefViewField viewField = null, string fieldName = null)
        {
            // Field and name default to null. ActiveInfo stops at the first null, so an error with
            // no field focuses just the band.
            Message = msg;
            ErrorViewBand = viewBand;
            ErrorViewField = viewField;
            ErrorFieldName = fieldName;
        }

        #region Extension

        /// <summary>
        /// アクティブな情報を取得する
        /// </summary>
        /// <returns></returns>
        public ActiveInfo GetActiveInfo()
        {
            // A fresh ActiveInfo is built on each call. Its Pop methods consume state, so each
            // returned instance can restore focus only once. ShouldStartEditingFieldName keeps its
            // default of false here.
            return new ActiveInfo(ErrorViewBand, ErrorViewField, ErrorFieldName);
        }

        #endregion
    }
}
