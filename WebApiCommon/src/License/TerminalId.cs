/*
 * Value-type id for a terminal with two text forms. ToString gives a decimal form prefixed "t.",
 * which Parse reads and IsValidString checks. GetHexString gives a bare lowercase hex form for
 * showing the id outside, which ParseHexString reads back. Equality and hashing depend only on Id,
 * and 0 is Empty. Parse gives Empty for any bad input, so callers that must tell "t.0" from
 * malformed text use IsValidString.
 */
using System;

namespace WebApiCommon.License
{
    public struct TerminalId : IEquatable<TerminalId>
    {
        public const string PcTokenPrefix = "P-";
        
        public static readonly TerminalId Empty = Get(0);

        public long Id { get; set; }

        public bool IsEmpty => Id == 0;

        public static TerminalId Get(long id)
        {
            return new TerminalId { Id = id };
        }

        public static bool operator ==(TerminalId a, TerminalId b) => a.Id == b.Id;
        public static bool operator !=(TerminalId a, TerminalId b) => a.Id != b.Id;
        public bool Equals(TerminalId other) => Id == other.Id;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(obj.GetType(), GetType()))
            {
                return Equals((TerminalId)obj);
            }
            return false;
        }

        public override int GetHashCode() => (int)Id;

        /// <summary>
        /// 外部に ID を知らせるときの、16進文字列表記を返す。
        /// </summary>
        /// <returns></returns>
        public string GetHexString() => Id.ToString("x");

        /// <summary>
        /// 16進文字列表記から、新規IDを得る。
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static TerminalId ParseHexString(string str)
        {
            try
            {
                // Base-16 parsing accepts GetHexString's output; for example, "ff" gives 255. Any
                // format or overflow exception from the conversion ends in Empty.
                return Get(Convert.ToInt64(str, 16));
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        public override string ToString()
        {
            return "t." + (IsEmpty ? "" : Id.ToString());
        }
        
        public static TerminalId Parse(string idStr, bool verify = true)
        {
            if (idStr != null &&
                idStr.Length >= 2 &&
                idStr[0] == 't' &&
                idStr[1] == '.')
            {
                // A tail that fails TryParse leaves 0, so "t.x" gives Empty.
                long.TryParse(idStr.Substring(2), out var num);
                return Get(num);
            }

            return Empty;
        }

        public static bool IsValidString(string idStr)
        {
            // Uses the same prefix test as Parse but also requires the tail to be a valid long. So
            // "t." and "t.x" are false, while "t.0" is true.
            return idStr != null &&
                idStr.Length >= 2 &&
                idStr[0] == 't' &&
                idStr[1] == '.' &&
                long.TryParse(idStr.Substring(2), out _);
        }
    }
}
