/*
 * Exception raised for invalid schema settings. Its message is the fixed text for the
 * SchemaErrorType, then the optional detail, then a field-name line when the field has a name. It
 * stores the schema's table, band, field and error type. Formula-related types also carry a
 * ParseErrorItem: either the one supplied or one built from the message. The three constructors
 * differ in whether a field, a band or a parse error item is given.
 */
using System;
using DataStructure.Calculation;

namespace DataStructure {
    public class SchemaErrorException : DataStructureException {

        public override Kind ExceptionKind => Kind.SchemaError;

        public ITable Table {
            get; private set;
        }
        public IBand Band {
            get; private set;
        }
        public IField Field {
            get; private set;
        }
        public SchemaErrorType ErrorType {
            get; private set;
        }
        public ParseErrorItem CalculationParseError {
            get; private set;
        }

        /// <summary>
        /// The field's name is added to the message, and its band is stored as Band.
        /// </summary>
        public SchemaErrorException(ISchema schema, IField field, SchemaErrorType errorType, string detail = null)
            : base(GetMessage(field, errorType, detail)) {
            Initialize( schema, null, field, errorType );
        }
        /// <summary>
        /// No field is passed to GetMessage, so the message has no field-name line.
        /// </summary>
        public SchemaErrorException(ISchema schema, IBand band, SchemaErrorType errorType, string detail = null)
                : base(GetMessage(null, errorType, detail)) {
            Initialize( schema, band, null, errorType );
        }
        /// <summary>
        /// The parse error's message becomes the detail, the field name is not added, and the given
        /// item is kept as CalculationParseError.
        /// </summary>
        public SchemaErrorException(ISchema schema, IField field, ParseErrorItem error)
                : base(GetMessage(null, SchemaErrorType.CalculationFormulaError, error.Message)) {
            Initialize( schema, null, field, SchemaErrorType.CalculationFormulaError,error  );
        }
        /// <summary>
        /// When a field is given, its band replaces any band argument. Table is set only when a
        /// schema is supplied.
        /// </summary>
        private void Initialize(ISchema schema, IBand band, IField field, 
                SchemaErrorType errorType, ParseErrorItem calculationParseError = null) {
            if( schema != null ) {
                Table = schema.Table;
            }
            if( band != null ) {
                Band = band;
            }
            if( field != null ) {
                Band = field.Band;
                Field = field;
            }
            ErrorType = errorType;

            CalculationParseError = GetCalculationParseError( errorType, calculationParseError );
        }
        /// <summary>
        /// A supplied parse error is returned as is. Otherwise, types with no calculation mapping
        /// give null. Mapped types get a new item whose text is the full exception Message, which
        /// the base constructor has already set.
        /// </summary>
        private ParseErrorItem GetCalculationParseError(SchemaErrorType errorType, ParseErrorItem calculationParseError) {
            if( calculationParseError != null ) {
                return calculationParseError;
            }
            CalculationException.ErrorType? calculationError = GetCalculationErrorType( errorType );
            if( calculationError == null ) {
                return null;
            }
            return new ParseErrorItem( calculationError.Value, Message );
        }

        /// <summary>
        /// Concatenates the fixed text with detail; a null detail adds nothing. A field with a
        /// non-empty name adds a newline and a field line, for example CircularReference with field
        /// "Total" ends with that line naming Total.
        /// </summary>
        private static string GetMessage(IField field, SchemaErrorType errorType, string detail) {
            string msg = GetErrorMessage(errorType) + detail;
            if( !string.IsNullOrEmpty(field?.Name) ) {
                msg += "\nフィールド：" + field.Name;
            }
            return msg;
        }

        /// <summary>
        /// Only EmptyCalculationFormula, CalculationFormulaError and CircularReference map to
        /// calculation error types. Every other listed type gives null. A value with no arm throws
        /// ArgumentOutOfRangeException, so a new SchemaErrorType needs an arm here and in
        /// GetErrorMessage.
        /// </summary>
        private CalculationException.ErrorType? GetCalculationErrorType(SchemaErrorType errorType)
            => errorType switch {
                SchemaErrorType.NoCaptionField => null,
                SchemaErrorType.CaptionFieldError => null,
                SchemaErrorType.EmptyBandName => null,
                SchemaErrorType.EmptyFieldName => null,
                SchemaErrorType.DuplicatedBandName => null,
                SchemaErrorType.DuplicatedFieldName => null,
                SchemaErrorType.NoFieldInBand => null,
                SchemaErrorType.DataFormatError => null,
                SchemaErrorType.NotSupportedCalculationAutoInput => null,
                SchemaErrorType.NotSupportedAutoNumber => null,
                SchemaErrorType.MultiValueWithAutoNumber => null,
                SchemaErrorType.ValueListWithAutoNumber => null,
                SchemaErrorType.MultiValueInLinkType => null,
                SchemaErrorType.NoSourceField => null,
                SchemaErrorType.SourceFieldIsCalculated => null,
                SchemaErrorType.SourceFieldIsMultiValue => null,
                SchemaErrorType.NoLinkField => null,
                SchemaErrorType.LinkFieldIsCalculated => null,
                SchemaErrorType.LinkFieldIsNotUniq => null,
                SchemaErrorType.LinkDataTypeMismatch => null,
                SchemaErrorType.RefFieldIsCalculated => null,
                SchemaErrorType.RefFieldIsNotUniq => null,
                SchemaErrorType.RefFieldDataTypeMismatch => null,
                SchemaErrorType.EmptyCalculationFormula => CalculationException.ErrorType.InvalidSyntax,
                SchemaErrorType.CalculationFormulaError => CalculationException.ErrorType.InvalidResult,
                SchemaErrorType.CircularReference => CalculationException.ErrorType.CircularReference,
                _ => throw new ArgumentOutOfRangeException(nameof(errorType), errorType, null)
            };

        /// <summary>
        /// Fixed user-facing text for each SchemaErrorType; used both for this exception's message
        /// and by outside callers.
        /// </summary>
        public static string GetErrorMessage(SchemaErrorType errorType)
            => errorType switch {
                SchemaErrorType.NoCaptionField => "代表フィールドを指定してください。",
                SchemaErrorType.CaptionFieldError => "リンクや計算で求められるフィールドは、代表フィールドに指定出来ません。",
                SchemaErrorType.EmptyBandName => "階層名を指定して下さい。",
                SchemaErrorType.EmptyFieldName => "フィールド名を指定して下さい。",
                SchemaErrorType.DuplicatedBandName => "階層名が重複しています。",
                SchemaErrorType.DuplicatedFieldName => "フィールド名が重複しています。",
                SchemaErrorType.NoFieldInBand => "フィールドがありません。",
                SchemaErrorType.DataFormatError => "書式の選択が不正です。",
                SchemaErrorType.NotSupportedCalculationAutoInput => "未対応のデータ型で計算式による自動入力が指定されています。",
                SchemaErrorType.NotSupportedAutoNumber => "未対応のデータ型でオートナンバーが指定されています。",
                SchemaErrorType.MultiValueWithAutoNumber => "オートナンバーのフィールドでは、複数値指定出来ません。",
                SchemaErrorType.ValueListWithAutoNumber => "オートナンバーのフィールドでは、値リストは設定出来ません。",
                SchemaErrorType.MultiValueInLinkType => "キーリンクや自動入力のフィールドでは、複数値指定出来ません。",
                SchemaErrorType.NoSourceField => "リンクの参照元指定がありません。",
                SchemaErrorType.SourceFieldIsCalculated => "リンクの参照元に計算で求められるフィールドは指定出来ません。",
                SchemaErrorType.SourceFieldIsMultiValue => "リンクの参照元に複数値のフィールドは指定出来ません。",
                SchemaErrorType.NoLinkField => "リンクの参照先指定がありません。",
                SchemaErrorType.LinkFieldIsCalculated => "リンクの参照先に計算で求められるフィールドは指定出来ません。",
                SchemaErrorType.LinkFieldIsNotUniq => "リンクの参照先には重複禁止のフィールドを指定する必要があります。",
                SchemaErrorType.LinkDataTypeMismatch => "リンクの参照元と参照先とのデータ型が異なります。",
                SchemaErrorType.RefFieldIsCalculated => "リンクで参照されるフィールドは、計算で求められるデータ型には出来ません。",
                SchemaErrorType.RefFieldIsNotUniq => "リンクで参照されるフィールドは、重複禁止である必要があります。",
                SchemaErrorType.RefFieldDataTypeMismatch => "リンクで参照されるフィールドのデータ型は、参照するフィールドの型と一致する必要があります。",
                SchemaErrorType.EmptyCalculationFormula => "計算式が設定されていません。",
                SchemaErrorType.CalculationFormulaError => "計算式にエラーがあります。",
                SchemaErrorType.CircularReference => "計算式でフィールドの参照が循環しています。",
                _ => throw new ArgumentOutOfRangeException()
            };
    }
}
