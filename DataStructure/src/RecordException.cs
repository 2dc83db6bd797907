/*
 * Exception for record-level failures, carrying the error type, the field involved and the record.
 * The message is built from the error type and field in the base constructor call, before the
 * properties are set. FieldId falls back to Empty when no field is given, and ExceptionKind is
 * always Kind.Record.
 */
using System;

namespace DataStructure
{
    /// <summary>
    /// レコードでの処理に関わる例外クラスです。
    /// </summary>
    public class RecordException : DataStructureException, ICellIndicator
    {
        /// <summary>
        /// エラーの種別を示す列挙定数。
        /// </summary>
        public enum ErrorType
        {
            /// <summary>
            /// 必要な値を持たない。
            /// </summary>
            EmptyCell,

            /// <summary>
            /// レコードが存在しない。
            /// </summary>
            NonExistenceRecord,
        }

        /// <summary>
        /// 例外の種類を表す値を取得します。
        /// </summary>
        public override Kind ExceptionKind
        {
            get { return Kind.Record; }
        }

        /// <summary>
        /// 例外の種別を表す値を取得します。
        /// </summary>
        public ErrorType RecordErrorType { get; }

        /// <summary>
        /// 参照したフィールドオブジェクトを取得します。
        /// </summary>
        public IField Field { get; }

        /// <summary>
        /// 参照したフィールドIDを取得します。
        /// </summary>
        public FieldId FieldId => Field?.Id ?? DataStructure.FieldId.Empty;

        /// <summary>
        /// 参照したレコードを取得します。
        /// </summary>
        public IRecord Record { get; }

        /// <summary>
        /// レコードの例外クラスの新しいインスタンスを初期化します。 
        /// </summary>
        /// <param name="errorType">エラーの種別。</param>
        /// <param name="field">参照したフィールドオブジェクト。</param>
        /// <param name="record">参照したレコード。</param>
        public RecordException( ErrorType errorType, IField field, IRecord record )
            : base( GetMessage( errorType, field ) )
        {
            // These run after GetMessage, so an exception thrown there prevents the object from
            // being created.
            this.RecordErrorType = errorType;
            this.Field = field;
            this.Record = record;
        }

        /// <summary>
        /// 処理時の例外メッセージを取得します。
        /// </summary>
        /// <param name="errorType">例外の原因となったエラータイプ。</param>
        public static string GetMessage( ErrorType errorType, IField field )
        {
            // The EmptyCell message reads field.Name twice, so that case needs a non-null field;
            // NonExistenceRecord uses a fixed text and ignores the field.
            switch( errorType )
            {
                case ErrorType.EmptyCell:
                    return $"{field.Name}を入力して下さい。（「{field.Name}」フィールドの値が空白になっています）";

                case ErrorType.NonExistenceRecord:
                    return "対象のレコードは存在しません。";

                default:
                    // An undefined error type throws ArgumentOutOfRangeException, which escapes
                    // from the RecordException constructor when it is the caller.
                    throw new ArgumentOutOfRangeException( nameof( errorType ) );
            }
        }
    }
}
