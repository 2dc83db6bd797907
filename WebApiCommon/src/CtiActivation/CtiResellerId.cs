/*
 * Value type wrapping an integer reseller id, with equality, hashing and string form all based on
 * that integer alone. Zero is the empty id and only positive values count as valid, so a negative
 * id is neither empty nor valid.
 */
using System;

namespace WebApiCommon.CtiActivation
{
    public struct CtiResellerId : IEquatable<CtiResellerId>
    {
        public static readonly CtiResellerId Empty = Get(0);
        
        public int Id { get; set; }
        
        public bool IsEmpty => (this.Id == 0);

        public bool IsValid => (this.Id > 0);

        public static CtiResellerId Get(int id)
        {
            return new CtiResellerId {Id = id};
        }

        public static bool operator ==(CtiResellerId a, CtiResellerId b)
        {
            return a.Id == b.Id;
        }

        public static bool operator !=(CtiResellerId a, CtiResellerId b)
        {
            return a.Id != b.Id;
        }
        
        public bool Equals(CtiResellerId other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) { return false; }
            // A boxed object of another type compares unequal even when it holds the same number.
            return obj.GetType() == GetType() && Equals((CtiResellerId)obj);
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public override string ToString()
        {
            // Empty gives "cr." with no digits, and id 12 gives "cr.12".
            return "cr." + (this.IsEmpty ? "" : this.Id.ToString());
        }
    }
}
