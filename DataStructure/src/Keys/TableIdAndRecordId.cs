/*
 * Value key pairing a table id with a record id, equal when both parts match.
 */
using System;

namespace DataStructure.Keys
{
    /// <summary>
    /// 複数の Log データのキーとして使用するための型です。
    /// </summary>
    public struct TableIdAndRecordId : IEquatable<TableIdAndRecordId>
    {
        public TableId TableId { get; private set; }
        public RecordId RecordId { get; private set; }

        public TableIdAndRecordId(TableId tableId, RecordId recordId) : this()
        {
            TableId = tableId;
            RecordId = recordId;
        }

        public static bool operator ==(TableIdAndRecordId a, TableIdAndRecordId b)
        {
            return a.TableId == b.TableId && a.RecordId == b.RecordId;
        }

        public static bool operator !=(TableIdAndRecordId a, TableIdAndRecordId b)
        {
            return !(a == b);
        }

        public bool Equals(TableIdAndRecordId other)
        {
            return TableId == other.TableId && RecordId == other.RecordId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Exact type check: boxed values of other types are never equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((TableIdAndRecordId)obj);
        }

        public override int GetHashCode()
        {
            // Shifts the record id left 8 bits and XORs the table id. For example, record 1 and
            // table 7 give 256 ^ 7 = 263.
            return (RecordId.Value << 8) ^ (TableId.Value);
        }

        public override string ToString()
        {
            // Formats through an anonymous type, giving { TableId = ..., RecordId = ... }.
            return new { TableId, RecordId }.ToString();
        }
    }
}
