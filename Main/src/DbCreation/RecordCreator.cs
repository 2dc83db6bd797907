/*
 * Creates records in one table and reports each to a transaction. It also looks up fields, bands,
 * record ids and value lists by name.
 */
using System.Collections.Generic;
using DataStructure;

namespace Main.DbCreation {
    public class RecordCreator {
        private readonly ITable _table;
        private readonly ITransaction _transaction;
        public ITable Table => _table;
        public IDatabase Db => _table.Db;

        public RecordCreator(ITable table,ITransaction transaction) {
            _table = table;
            _transaction = transaction;
        }

        public IRootRecord CreateRecord() {
            var record = _table.CreateRecord();
            // The record is registered under this table's id before it is returned, so the caller
            // fills in a record the transaction already knows.
            _transaction.AddingRecord(_table.Id, record);
            return record;
        }
        
        public IField FindRootField(string name) => _table.FindRootField(name);
        public IBand FindBand(string name) => _table.FindBand(name);
        public IList<RecordId> GetRecordIds(Main.DbCreation.CreationTable creation) {
            // Null-conditional: returns null when no table has that name.
            var table = Db.FindTable(creation.Name());
            return table?.GetAllRecordIdList();
        }
        public object[] GetValues(Main.DbCreation.CreationValueList creation) {
            var valueList = Db.FindValueList(creation.Name());
            // Likewise returns null when no value list has that name.
            return valueList?.GetValues();
        }
    }
}
