/*
 * Value key of a table id and a field id, which can be built from the ids or from table and field
 * objects.
 */
using System;

namespace DataStructure.Keys
{
    /// <summary>
    /// キーの識別子を示すクラスです。
    /// </summary>
    public struct TableIdAndFieldId : IEquatable<TableIdAndFieldId>
    {
        public TableId TableId { get; }
        public FieldId FieldId { get; }

        public TableIdAndFieldId(TableId tableId, FieldId fieldId) : this()
        {
            TableId = tableId;
            FieldId = fieldId;
        }

        /// <summary>
        /// A null table or field maps to TableId.Empty or FieldId.Empty. Keys built from missing
        /// objects therefore equal keys built from those Empty ids.
        /// </summary>
        public TableIdAndFieldId(ITable table, IField field) : this(table == null ? DataStructure.TableId.Empty : table.Id, field == null ? DataStructure.FieldId.Empty : field.Id)
        {
        }

        public static bool operator ==(TableIdAndFieldId a, TableIdAndFieldId b)
        {
            return a.TableId == b.TableId && a.FieldId == b.FieldId;
        }

        public static bool operator !=(TableIdAndFieldId a, TableIdAndFieldId b)
        {
            return !(a == b);
        }

        public bool Equals(TableIdAndFieldId other)
        {
            return TableId == other.TableId && FieldId == other.FieldId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Only another boxed TableIdAndFieldId can be equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((TableIdAndFieldId)obj);
        }

        public override int GetHashCode()
        {
            // Shifts the field id left 8 bits and XORs the table id. For example, field 2 and
            // table 9 give 512 ^ 9 = 521.
            return (FieldId.Value << 8) ^ (TableId.Value);
        }

        public override string ToString()
        {
            return new { TableId, FieldId }.ToString();
        }
    }
}
