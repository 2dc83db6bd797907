/*
 * Identifies a table by a single int, where 0 is the empty id that default(TableId) also produces.
 * Ids are built through Get, Next or Parse, written by Text and ToString as the prefix T, a dot
 * and the number, and compared only by Value, so two ids with the same number are equal however
 * they were made. CannotAccess throws on any read or write, so code that walks every public
 * property, as a serializer does, fails here.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using DataStructure.Util;
using UtilitiesLib.Basic;

namespace DataStructure {
    /// <summary>
    /// Table ID.
    /// Id の先頭 16bit は予約使用
    /// </summary>
    public struct TableId : IEquatable<TableId>, IImmutable {
        /// <summary>
        /// Number of low bits meant for the id number; the mask below is (1 &lt;&lt; 16) - 1 =
        /// 65535, the lowest 16 bits set.
        /// </summary>
        public const int AvailableBits = 16;
        public const int AvailableMask = (1 << AvailableBits) - 1;

        public static readonly TableId Empty = default(TableId);

        /// <summary>
        /// 値を返す。
        /// </summary>
        public int Value { get; }

        /// <summary>
        /// テキストプレフィックス//
        /// </summary>
        private const char TextPrefix = 'T';

        /// <summary>
        /// Id のテキスト表現。
        /// </summary>
        internal string Text {
            // For Value 5 this gives "T.5", the form Parse reads back.
            get { return string.Format("{0}.{1}", TextPrefix, Value); }
        }

        // 正規表現オブジェクト。
        private static readonly Regex IdRegex =
            new Regex(string.Format("{0}\\.(?<index>\\d+)", TextPrefix), RegexOptions.Compiled);

        // --------------------
        // 基本要素
        // --------------------
        internal TableId(int id) {
            // Clears every field first so the struct is fully assigned before the Value backing
            // field is written.
            this = default(TableId);
            this.Value = id;
        }

        /// <summary>
        /// Index 0 maps to Empty; any other index, negative ones included, becomes an id with that
        /// Value unchanged.
        /// </summary>
        internal static TableId Get(IDatabase db, int index) {
            if (index == 0) {
                return Empty;
            }
            return new TableId(index);
        }

        /// <summary>
        ///     テキスト表現から値を解析取得します。
        /// </summary>
        /// <param name="text">文字列。</param>
        /// <param name="db">Database。</param>
        /// <returns>復元値。</returns>
        internal static TableId Parse(string text, IDatabase db) {
            // データベース。
            if (string.IsNullOrEmpty(text)) {
                return TableId.Empty;
            }

            // 正規表現。
            Match match = IdRegex.Match(text);
            // The pattern is not anchored, so the first "T." followed by digits anywhere in the
            // text is used: "xT.12y" gives 12, while text with no such part gives Empty.
            if (match.Success == false) {
                return TableId.Empty;
            }
            int index = StringUtility.GetInt(match.Groups["index"].Value, false);

            // A parsed 0, as from "T.0", ends up as Empty through Get.
            return TableId.Get(db, index);
        }

        /// <summary>
        /// Both DEBUG-only hooks have empty bodies, and outside DEBUG builds their calls are
        /// removed entirely.
        /// </summary>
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
        internal TableId Next() {
            // The id one above this one, e.g. T.7 after T.6; Empty.Next() gives T.1.
            int nextIndex = this.Value + 1;
            return new TableId(nextIndex);
        }

        // --------------------
        // プロパティ
        // --------------------
        public bool IsEmpty {
            get { return Value == 0; }
        }
        public static TableId GetId(TableId? nullableId) {
            // A null nullable id becomes Empty, so callers always get a plain value.
            return nullableId ?? TableId.Empty;
        }

        // --------------------
        // メソッド
        // --------------------
        public static bool operator ==(TableId a, TableId b) {
            // The operators, Equals and GetHashCode all use Value alone; the hash is the number
            // itself, so equal ids always hash alike.
            return a.Value == b.Value;
        }
        public static bool operator !=(TableId a, TableId b) {
            return !(a == b);
        }

        #region IEquatable<TableId>

        public bool Equals(TableId other) {
            return this.Value == other.Value;
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            // Requires the exact TableId type, so a boxed ValueListId with the same Value is not
            // equal.
            if (obj.GetType() != GetType()) return false;
            return this.Equals((TableId)obj);
        }

        public override int GetHashCode() {
            return this.Value;
        }

        public override string ToString() {
            return "<" + Text + ">";
        }
        #endregion

        #region Obsolusion

        private const string CannotAccessMsg = "アクセス不可。TableId をシリアライズしようとした疑いあり。";
        /// <summary>
        /// Both accessors always throw InvalidOperationException.
        /// </summary>
        public bool CannotAccess {
            get { throw new InvalidOperationException(CannotAccessMsg); }
            set { throw new InvalidOperationException(CannotAccessMsg); }
        }
        #endregion
    }
}
