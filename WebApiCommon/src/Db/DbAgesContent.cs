/*
 * A pair of db age and setting age, ordered by db age first and setting age second, with equality
 * requiring both to match.
 */
using System;

namespace WebApiCommon.Db
{
    public class DbAgesContent : IEquatable<DbAgesContent>, IComparable<DbAgesContent>
    {
        public long DbAge { get; set; }

        public long SettingAge { get; set; }

        public int CompareTo(DbAgesContent other)
        {
            if (Object.ReferenceEquals(this, other)) { return 0; }

            // A non-null instance sorts after null.
            if (other == null) { return 1; }

            int result = this.DbAge.CompareTo(other.DbAge);
            if (result != 0) { return result; }

            return this.SettingAge.CompareTo(other.SettingAge);
        }

        public bool Equals(DbAgesContent other)
        {
            if (other == null) { return false; }

            if (Object.ReferenceEquals(this, other)) { return true; }

            return (this.DbAge == other.DbAge && this.SettingAge == other.SettingAge);
        }

        public override int GetHashCode()
        {
            // Shifts DbAge left by 8 bits, XORs in SettingAge and truncates to int; for example
            // DbAge 2 and SettingAge 3 give 512 ^ 3 = 515.
            return (int)((this.DbAge << 8) ^ this.SettingAge);
        }
    }
}
