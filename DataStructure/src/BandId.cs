/*
 * Band identifier as a value type that wraps an int, where 0 means empty. Equality, hashing and
 * both operators compare only that int. The text form "B.n" is read back by Parse through a regex,
 * and ToString wraps it in angle brackets. Get and Parse accept a table but do not use it. The
 * Verify methods carry Conditional("DEBUG"), and CannotAccess throws on every access.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using UtilitiesLib.Basic;

namespace DataStructure
{
    public struct BandId : IEquatable<BandId>, DataStructure.Util.IImmutable
    {
        private const char TextPrefix = 'B';

        public static readonly BandId Empty = new BandId();
        /// <summary>空白のバンド ID の配列です。</summary>
        public static readonly BandId[] EmptyArray = new BandId[0];
        /// <summary>ID 文字列の形式を表す正規表現です。</summary>
        private static readonly Regex IdRegex = new Regex(TextPrefix +
                                                          @"\.(?<index>\d+)",
                                                          RegexOptions.Compiled);

        /// <summary>
        /// 一意な ID を取得します。
        /// </summary>
        public int Value { get; }

        internal string Text
        {
            // Value 7 gives "B.7", and Empty gives "B.0".
            get { return string.Format("{0}.{1}", BandId.TextPrefix, Value); }
        }

        internal BandId(int id)
            : this()
        {
            Value = id;
        }

        #region ロード
        /// <summary>
        /// Index 0 maps to Empty. Any other int becomes an id, negatives included.
        /// </summary>
        internal static BandId Get(ITable table, int index)
        {
            if (index == 0)
            {
                return BandId.Empty;
            }
            return new BandId(index);
        }

        /// <summary>
        /// Null or empty text, or text without a match, yields Empty. "B.3" yields 3, and "B.0"
        /// yields Empty by way of Get.
        /// </summary>
        internal static BandId Parse(string text, ITable table)
        {
            if (string.IsNullOrEmpty(text))
            {
                return BandId.Empty;
            }

            // The pattern has no anchors, so the id can be found inside longer text. For example,
            // ToString's "<B.3>" parses back to 3.
            var match = IdRegex.Match(text);
            if (!match.Success)
            {
                return BandId.Empty;
            }

            var id = StringUtility.GetInt(match.Groups["index"].Value);
            return Get(table, id);
        }
        #endregion

        #region Verify
        [Conditional("DEBUG")]
        internal void SetTable(ITable table)
        {
        }

        [Conditional("DEBUG")]
        internal void SetTable(BandId bandId)
        {
        }

        [Conditional("DEBUG")]
        internal void VerifyTable(ITable table)
        {
        }

        [Conditional("DEBUG")]
        private static void VerifyTable(BandId a, BandId b)
        {
        }
        #endregion

        /// <summary>
        /// default(BandId) and Empty share Value 0, so both report empty.
        /// </summary>
        public bool IsEmpty { get { return Value == 0; } }

        public static BandId GetId(BandId? nullableId)
        {
            return nullableId.HasValue ? nullableId.Value : BandId.Empty;
        }


        public static bool operator ==(BandId a, BandId b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(BandId a, BandId b)
        {
            return a.Value != b.Value;
        }

        public bool Equals(BandId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            // BandId is a struct, so only a boxed BandId passes this check. Any other type, even
            // one holding the same int, is unequal.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((BandId)obj);
        }

        public override int GetHashCode()
        {
            // The value itself serves as the hash, so equal ids always produce equal hashes.
            return Value;
        }

        public override string ToString()
        {
            return ("<" + this.Text + ">");
        }


        const string CannotAccessMsg = "アクセス不可。BandId をシリアライズしようとした疑いあり。";
        /// <summary>
        /// Both accessors throw. Any serializer or binder that reads or writes public properties
        /// therefore fails here with the message above instead of quietly handling a BandId.
        /// </summary>
        public bool CannotAccess
        {
            get { throw new InvalidOperationException(CannotAccessMsg); }
            set { throw new InvalidOperationException(CannotAccessMsg); }
        }
    }
}
