namespace DataStructure {

    /// <summary>
    /// Database 以外の処理中に発生した例外。
    /// </summary>
    public class ValueListException : DataStructureException {

        /// <summary>
        /// Reported under the ValueList kind so handlers can tell these apart from other
        /// DataStructure errors.
        /// </summary>
        public override Kind ExceptionKind {
            get { return Kind.ValueList; }
        }

        /// <summary>
        /// ValueListException インスタンスを初期化します。
        /// </summary>
        public ValueListException(string msg)
            : base(msg) {
        }
    }
}
