/*
 * Exception for a duplicate value in a unique field; it keeps the offending value, the record and
 * the field id, and reports Kind.UniqError.
 */
using UtilitiesLib.Basic;

namespace DataStructure {
    public class UniqErrorException : DataStructureException, ICellIndicator {
        public override Kind ExceptionKind {
            get {
                return Kind.UniqError;
            }
        }

        /// <summary>
        /// 問題の値を返します。
        /// </summary>
        public object ErrorValue { get; }

        /// <summary>
        /// 問題のレコードを返します。
        /// </summary>
        public IRecord Record { get; }

        /// <summary>
        /// 問題のフィールドを返します。
        /// </summary>
        public FieldId FieldId { get; }

        /// <summary>
        /// The message is built from the value, so a null value leaves only the fixed text.
        /// </summary>
        public UniqErrorException(object errorValue, IRecord record, FieldId fieldId)
            : base(GetMessage(errorValue)) {
            this.ErrorValue = errorValue;
            this.Record = record;
            this.FieldId = fieldId;
        }

        private static string GetMessage(object errorValue) {
            return "値が重複しています：" + errorValue;
        }

        /// <summary>
        /// Returns only that message, without the type name or stack trace the base ToString adds.
        /// </summary>
        public override string ToString() {
            return GetMessage(this.ErrorValue);
        }
    }
}
