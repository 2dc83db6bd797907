/*
 * Value key pairing a field id with a record id, equal when both match and hashed from both.
 */
using System;

namespace DataStructure.Keys
{
    /// <summary>
    /// 複数の Log データのキーとして使用するための型です。
    /// </summary>
    public struct FieldIdAndRecordId : IEquatable<FieldIdAndRecordId>
    {
        public FieldId FieldId { get; private set; }
        public RecordId RecordId { get; private set; }

        public FieldIdAndRecordId(FieldId fieldId, RecordId recordId) : this()
        {
            FieldId = fieldId;
            RecordId = recordId;
        }

        public static bool operator ==(FieldIdAndRecordId a, FieldIdAndRecordId b)
        {
            return a.FieldId == b.FieldId && a.RecordId == b.RecordId;
        }

        public static bool operator !=(FieldIdAndRecordId a, FieldIdAndRecordId b)
        {
            return !(a == b);
        }

        public bool Equals(FieldIdAndRecordId other)
        {
            return FieldId == other.FieldId && RecordId == other.RecordId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // The exact type check means a boxed value of any other type is never equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((FieldIdAndRecordId)obj);
        }

        public override int GetHashCode()
        {
            // Shifts the record id left 8 bits and XORs the field id. For example, record 3 and
            // field 5 give 768 ^ 5 = 773.
            return (RecordId.Value << 8) ^ (FieldId.Value);
        }

        public override string ToString()
        {
            // Uses the anonymous type's ToString, giving text of the form { FieldId = ...,
            // RecordId = ... }.
            return new { FieldId, RecordId }.ToString();
        }
    }
}
