/*
 * Value-type id for an owner with an "o." text prefix. ToString and Parse round-trip: Id 7 prints
 * as "o.7", and "o.7" parses back to 7. Equality and hashing depend only on Id.
 */
using System;

namespace WebApiCommon.License
{
    public struct OwnerId : IEquatable<OwnerId>
    {
        /// <summary>
        /// This is the default struct with Id 0, the same as Get(0). ToString prints it as "o."
        /// with no number.
        /// </summary>
        public static readonly OwnerId Empty = new OwnerId();

        public long Id { get; set; }

        public bool IsEmpty => Id == 0;

        public static OwnerId Get(long id)
        {
            return new OwnerId { Id = id };
        }

        public static bool operator ==(OwnerId a, OwnerId b) => a.Id == b.Id;
        public static bool operator !=(OwnerId a, OwnerId b) => a.Id != b.Id;
        public bool Equals(OwnerId other) => Id == other.Id;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(obj.GetType(), GetType()))
            {
                return Equals((OwnerId)obj);
            }
            return false;
        }

        public override int GetHashCode() => (int)Id;

        public override string ToString()
        {
            return "o." + (IsEmpty ? "" : Id.ToString());
        }
        
        public static OwnerId Parse(string idStr)
        {
            if (idStr != null &&
                idStr.Length >= 2 &&
                idStr[0] == 'o' &&
                idStr[1] == '.')
            {
                // A failed TryParse leaves 0, so a malformed number such as "o.x" gives Empty.
                long.TryParse(idStr.Substring(2), out var num);
                return Get(num);
            }

            return Empty;
        }
    }
}
