/*
 * Reference-type key pairing a table object with a field id. Tables compare by reference, since ==
 * on the interface type ITable is reference equality.
 */
using System;

namespace DataStructure.Keys
{
    /// <summary>
    /// テーブルとフィールドの識別子からキーを作るためのクラスです。
    /// </summary>
    /// <see cref="TableIdAndFieldId"/>
    public class TableAndFieldId : IEquatable<TableAndFieldId>
    {
        public ITable Table { get; }
        public FieldId FieldId { get; }

        public TableAndFieldId(ITable table, FieldId fieldId)
        {
            Table = table;
            FieldId = fieldId;
        }

        public static bool operator ==(TableAndFieldId a, TableAndFieldId b)
        {
            // Null-conditional access makes two null keys equal. A null key never equals a
            // non-null one, because a null FieldId? is compared with a value.
            return a?.Table == b?.Table && a?.FieldId == b?.FieldId;
        }

        public static bool operator !=(TableAndFieldId a, TableAndFieldId b)
        {
            return a?.Table != b?.Table || a?.FieldId != b?.FieldId;
        }

        public bool Equals(TableAndFieldId other)
        {
            return Table == other?.Table && FieldId == other?.FieldId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // GetType equality rejects every other type, including subclasses.
            if (GetType() != obj.GetType()) return false;
            return Equals((TableAndFieldId)obj);
        }

        public override int GetHashCode()
        {
            // ORs the table's hash with the field id, so hashes 4 and 1 give 5. Table must be
            // non-null for hashing.
            return Table.GetHashCode() | FieldId.Value;
        }

        public override string ToString()
        {
            return new { Name = Table?.Name, FieldId }.ToString();
        }
    }
}
