/*
 * Identifies a value list by one int, with 0 as the empty id that default(ValueListId) also gives.
 * Ids come from Get, Next or Parse, are written as V, a dot and the number, and compare only by
 * Value. The CannotAccess property throws on any access, so reading all public properties of the
 * struct, as a serializer would, fails.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using DataStructure.Util;
using UtilitiesLib.Basic;

namespace DataStructure {
    /// <summary>
    /// ValueList ID.
    /// </summary>
    public struct ValueListId : IEquatable<ValueListId>, IImmutable {
        /// <summary>
        /// 空値。
        /// </summary>
        public static readonly ValueListId Empty = default(ValueListId);
        /// <summary>
        /// One shared zero-length array.
        /// </summary>
        public static readonly ValueListId[] EmptyArray = { };

        /// <summary>
        /// 値を返す。
        /// </summary>
        public int Value { get; }

        /// <summary>
        /// テキストプレフィックス//
        /// </summary>
        private const char TextPrefix = 'V';

        /// <summary>
        /// Id のテキスト表現。
        /// </summary>
        internal string Text {
            // Value 3 gives "V.3", which Parse turns back into the same id.
            get { return string.Format("{0}.{1}", TextPrefix, Value); }
        }

        // 正規表現オブジェクト。
        private static readonly Regex IdRegex =
            new Regex(string.Format("{0}\\.(?<index>\\d+)", TextPrefix), RegexOptions.Compiled);

        // --------------------
        // 基本要素
        // --------------------
        internal ValueListId(int id) {
            // Zeroes the whole struct before the Value backing field is set.
            this = default(ValueListId);
            this.Value = id;
        }

        /// <summary>
        /// Only index 0 maps to Empty; every other index is kept as it is.
        /// </summary>
        internal static ValueListId Get(IDatabase db, int index) {
            if (index == 0) {
                return Empty;
            }
            return new ValueListId(index);
        }

        /// <summary>
        /// テキスト表現から値を解析取得します。
        /// </summary>
        /// <param name="text">文字列。</param>
        /// <param name="db">Database。</param>
        /// <returns>復元値。</returns>
        internal static ValueListId Parse(string text, IDatabase db) {
            // データベース。
            if (string.IsNullOrEmpty(text)) {
                return ValueListId.Empty;
            }

            // 正規表現。
            Match match = IdRegex.Match(text);
            // The pattern may match anywhere in the text, e.g. "list V.4" yields 4; text without
            // "V." and digits yields Empty.
            if (match.Success == false) {
                return ValueListId.Empty;
            }
            int index = StringUtility.GetInt(match.Groups["index"].Value, false);

            // "V.0" therefore parses to Empty.
            return ValueListId.Get(db, index);
        }

        [Conditional("DEBUG")]
        internal void SetDatabase(IDatabase database) {
        }

        [Conditional("DEBUG")]
        internal void VerifyDatabase(IDatabase database) {
        }

        /// <summary>
        /// 次の Id を返します。
        /// </summary>
        /// <returns></returns>
        internal ValueListId Next() {
            // Value plus one, so Empty.Next() is V.1.
            int nextIndex = this.Value + 1;
            return new ValueListId(nextIndex);
        }

        // --------------------
        // プロパティ
        // --------------------
        public bool IsEmpty {
            get { return Value == 0; }
        }

        public static ValueListId GetId(ValueListId? nullableId) {
            // Null becomes Empty.
            return nullableId ?? ValueListId.Empty;
        }

        // --------------------
        // メソッド
        // --------------------
        public static bool operator ==(ValueListId a, ValueListId b) {
            // Compares Value only; Equals and GetHashCode follow the same rule, the hash being
            // Value itself.
            return a.Value == b.Value;
        }
        public static bool operator !=(ValueListId a, ValueListId b) {
            return !(a == b);
        }

        #region IEquatable<ValueListId>

        public bool Equals(ValueListId other) {
            return this.Value == other.Value;
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            // A boxed TableId with the same number is not equal, since the runtime types differ.
            if (obj.GetType() != GetType()) return false;
            return this.Equals((ValueListId)obj);
        }

        public override int GetHashCode() {
            return this.Value;
        }

        public override string ToString() {
            // Shows as "<V.3>" for Value 3.
            return "<" + Text + ">";
        }
        #endregion

        #region Obsolusion

        private const string CannotAccessMsg = "アクセス不可。ValueListId をシリアライズしようとした疑いあり。";
        /// <summary>
        /// Both get and set always throw InvalidOperationException.
        /// </summary>
        public bool CannotAccess {
            get { throw new InvalidOperationException(CannotAccessMsg); }
            set { throw new InvalidOperationException(CannotAccessMsg); }
        }
        #endregion
    }
}
