/*
 * Table-level data structure exception reporting Kind.Table with the given message.
 */
namespace DataStructure {
    public class TableException : DataStructureException {
        public override Kind ExceptionKind => Kind.Table;
        public TableException(string msg) : base(msg) { }
    }

}
