/*
 * Value-type id for an option with the same shape as LicenseId but an "n." text prefix. Each id
 * kind therefore parses only from its own prefix. Equality and hashing use Id alone, and 0 is
 * Empty.
 */
using System;

namespace WebApiCommon.License
{
    public struct OptionId : IEquatable<OptionId>
    {
        public static readonly OptionId Empty = Get(0); 
        
        public long Id { get; set; }

        public bool IsEmpty => Id == 0;

        public static OptionId Get(long id)
        {
            return new OptionId { Id = id };
        }

        public static bool operator ==(OptionId a, OptionId b) => a.Id == b.Id;
        public static bool operator !=(OptionId a, OptionId b) => a.Id != b.Id;
        public bool Equals(OptionId other) => Id == other.Id;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(obj.GetType(), GetType()))
            {
                return Equals((OptionId)obj);
            }
            return false;
        }

        public override int GetHashCode() => (int)Id;

        public override string ToString()
        {
            return "n." + (IsEmpty ? "" : Id.ToString());
        }
        
        public static OptionId Parse(string idStr)
        {
            if (idStr != null &&
                idStr.Length >= 2 &&
                idStr[0] == 'n' &&
                idStr[1] == '.')
            {
                // An unparsable tail leaves num at 0, so "n.x" gives Empty. Text such as "l.5"
                // fails the prefix test and is Empty too.
                long.TryParse(idStr.Substring(2), out var num);
                return Get(num);
            }

            return Empty;
        }
    }
}
