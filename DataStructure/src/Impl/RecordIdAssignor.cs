/*
 * Hands out successive record ids per table within one assignor. The first request for a table
 * starts from the table's GetNextRecordId, and later requests step from the last issued id with
 * Next, so repeated calls do not repeat an id.
 */
using System.Collections.Generic;

namespace DataStructure.Impl
{
    internal class RecordIdAssignor
    {
        private readonly IDatabase _db;

        private readonly Dictionary<TableId, RecordId> _recordIdDic = new Dictionary<TableId, RecordId>();

        public RecordIdAssignor(IDatabase db)
        {
            _db = db;
        }

        public RecordId GetNextRecordId(TableId tableId)
        {
            RecordId nowRecordId;
            RecordId nextRecordId;
            if (_recordIdDic.TryGetValue(tableId, out nowRecordId))
            {
                nextRecordId = nowRecordId.Next();
            }
            else
            {
                nextRecordId = _db.GetTable(tableId).GetNextRecordId();
            }
            _recordIdDic[tableId] = nextRecordId;
            return nextRecordId;
        }
    }
}
