/*
 * Wraps a license's numeric id in a value type so it is not mixed up with owner, option or
 * terminal ids. Its text form carries an "l." prefix, which Parse reads back. Equality and hashing
 * look only at Id, and an Id of 0 is the Empty value.
 */
using System;

namespace WebApiCommon.License
{
    public struct LicenseId : IEquatable<LicenseId>
    {
        /// <summary>
        /// License Token の前に付く文字。
        /// </summary>
        public const string TokenPrefix = "L-";

        public static readonly LicenseId Empty = Get(0);

        public long Id { get; set; }

        public bool IsEmpty => Id == 0;

        public static LicenseId Get(long id)
        {
            return new LicenseId { Id = id };
        }

        public static bool operator ==(LicenseId a, LicenseId b) => a.Id == b.Id;
        public static bool operator !=(LicenseId a, LicenseId b) => a.Id != b.Id;
        public bool Equals(LicenseId other) => Id == other.Id;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(obj.GetType(), GetType()))
            {
                return Equals((LicenseId)obj);
            }
            return false;
        }

        public override int GetHashCode() => (int)Id;

        public override string ToString()
        {
            return "l." + (IsEmpty ? "" : Id.ToString());
        }
        
        public static LicenseId Parse(string idStr)
        {
            if (idStr != null &&
                idStr.Length >= 2 &&
                idStr[0] == 'l' &&
                idStr[1] == '.')
            {
                // A tail that is not a valid long leaves num at 0, so "l.abc" and "l." both give
                // Empty instead of failing. For example, "l.42" gives Id 42, which ToString prints
                // back as "l.42".
                long.TryParse(idStr.Substring(2), out var num);
                return Get(num);
            }

            return Empty;
        }
    }
}
