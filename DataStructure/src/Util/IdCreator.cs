/*
 * Builds table, band, field, record and value-list ids from integer indexes for one database. The
 * int-based band, field and value-list overloads map 0 to the matching Empty id and construct any
 * other value directly, while table ids, table-based band and field ids, and record ids are
 * delegated to each id type's Get.
 */
using System.Diagnostics.CodeAnalysis;

namespace DataStructure.Util {
    public class IdCreator {
        public IDatabase Db { get; }

        public IdCreator(IDatabase db) {
            this.Db = db;
        }
        public TableId GetTableId(int tableIndex) {
            return TableId.Get(this.Db, tableIndex);
        }

        public BandId GetBandId(ITable table, int bandIndex) {
            return BandId.Get(table, bandIndex);
        }
        public BandId GetBandId(int tableIndex, int bandIndex) {
            if (bandIndex == 0) {
                return BandId.Empty;
            }
            return new BandId(bandIndex);
        }

        public FieldId GetFieldId(ITable table, int fieldValue) {
            return FieldId.Get(table, fieldValue);
        }
        public FieldId GetFieldId(int tableIndex, int fieldValue) {
            if (fieldValue == 0) {
                return FieldId.Empty;
            }
            return new FieldId(fieldValue);
        }

        public RecordId GetRecordId(int tableIndex, int recordIndex) {
            return RecordId.Get(tableIndex, recordIndex);
        }
        /// <summary>
        /// The TableId and ITable overloads reduce to the int overload through the id's Value, so
        /// all three give the same RecordId for the same table.
        /// </summary>
        public RecordId GetRecordId(TableId tableId, int recordIndex) {
            return GetRecordId(tableId.Value, recordIndex);
        }
        public RecordId GetRecordId(ITable table, int recordIndex) {
            return GetRecordId(table.Id, recordIndex);
        }

        public ValueListId GetValueListId(int valueListIndex) {
            if (valueListIndex == 0) {
                return ValueListId.Empty;
            }
            return new ValueListId(valueListIndex);
        }
    }
}
