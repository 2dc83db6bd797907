/*
 * Pairs a table id with a root record, and provides a list of such pairs with AddElement to build
 * entries.
 */
using System.Collections.Generic;

namespace DataStructure.Impl
{
    internal class TableIdAndRecord<T>
        where T: IRootRecord
    {
        public TableId TableId
        {
            get;set;
        }
        public T Record
        {
            get;set;
        }
        public TableIdAndRecord(TableId tableId, T record)
        {
            this.TableId = tableId;
            this.Record = record;
        }
    }

    internal class TableIdAndRecordList<T> : List<TableIdAndRecord<T>>
        where T: IRootRecord
    {
        public void AddElement(TableId tableId, T record)
        {
            Add(new TableIdAndRecord<T>(tableId, record));
        }
    }
}
