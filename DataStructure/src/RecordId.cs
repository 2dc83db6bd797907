/*
 * A readonly struct that wraps a record's integer id, with Value 0 meaning Empty. Its text form is
 * "R.<number>", parsed with a regular expression. Equality, hashing and ordering all use Value
 * alone. The table-related debug hooks are Conditional and have empty bodies. Sorting a set of ids
 * delegates to the table's record order.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using UtilitiesLib.Basic;
using DataStructure.Util;
using DataStructure.Impl;

namespace DataStructure {
    public readonly struct RecordId : IEquatable<RecordId>, IComparable<RecordId>, IImmutable {
        const char TextPrefix = 'R';
        private const string CannotAccessMsg = "アクセス不可。RecordId をシリアライズしようとした疑いあり。";
        /// <summary>
        /// Matches "R." followed by digits anywhere in the text, because the pattern is not
        /// anchored; "x R.12 y" yields index 12.
        /// </summary>
        static readonly Regex IdRegex = new(TextPrefix + @"\.(?<index>\d+)", RegexOptions.Compiled);
        public static readonly RecordId Empty = default;
        public static readonly RecordId[] EmptyArray = Array.Empty<RecordId>();

        public int Value { get; }
        internal string Text => $"{TextPrefix}.{Value}";

        internal RecordId(int id)
            : this() {
            Value = id;
        }
        /// <summary>
        /// A record index of 0 maps to Empty; any other index becomes an id with that Value.
        /// </summary>
        internal static RecordId Get( int tableIndex, int recordIndex) {
            return recordIndex == 0 ? Empty : new RecordId( recordIndex );
        }
        /// <summary>
        /// Null, empty or non-matching text gives Empty. "R.42" gives Value 42, while "R.0" gives
        /// Empty through Get.
        /// </summary>
        internal static RecordId Parse(string text, TableId tableId) {
            if( string.IsNullOrEmpty(text) ) {
                return Empty;
            }
            Match match = IdRegex.Match( text );
            if( !match.Success ) {
                return Empty;
            }
            int index = match.Groups[ "index" ].Value.GetInt();
            return Get( tableId.Value, index );
        }

        [Conditional( "DEBUG" )]
        internal void SetTable(ITable table) { }
        [Conditional( "DEBUG" )]
        internal void SetTableId(TableId tableId) { }
        [Conditional( "DEBUG" )]
        internal void SetTableIndex(int tableIndex) { }
        [Conditional( "DEBUG" )]
        internal void VerifyTable(ITable table) { }
        [Conditional( "DEBUG" )]
        internal void VerifyTableId(TableId tableId) { }
        [Conditional( "DEBUG" )]
        private static void VerifyTable(RecordId a, RecordId b) {
        }

        /// <summary>
        /// Returns the id one higher, so Value 5 gives 6.
        /// </summary>
        internal RecordId Next() {
            return new RecordId( Value + 1 );
        }
        public bool IsEmpty => Value == 0;
        public static RecordId GetId(RecordId? nullableId)
            => nullableId ?? Empty;
        #region implementation of operators

        public static bool operator ==(RecordId a, RecordId b) {
            return a.Value == b.Value;
        }
        public static bool operator !=(RecordId a, RecordId b) {
            return a.Value != b.Value;
        }
        public bool Equals(RecordId other) {
            return Value == other.Value;
        }
        /// <summary>
        /// The sign of the difference gives the order; comparing 3 with 7 returns -4.
        /// </summary>
        public int CompareTo(RecordId other) {
            return Value - other.Value;
        }
        /// <summary>
        /// Only a boxed RecordId can be equal; a different type is rejected before the cast.
        /// </summary>
        public override bool Equals(object obj) {
            if( obj == null ) {
                return false;
            }
            return obj.GetType() == GetType() && Equals((RecordId)obj);
        }
        public override int GetHashCode() {
            return Value;
        }
        /// <summary>
        /// Wraps Text in angle brackets, so Value 7 prints as &lt;R.7&gt;.
        /// </summary>
        public override string ToString() {
            return '<' + Text + '>';
        }
        #endregion

        // RecordId をJSONに変換して保存する処理を意図せず実行している場合、情報が不足してエラーになるのを防がせます。
        public bool CannotAccess {
            get => throw new InvalidOperationException(CannotAccessMsg);
            set => throw new InvalidOperationException(CannotAccessMsg);
        }

        #region [static]
        /// <summary>
        /// An empty array returns before the table is touched. Otherwise the ids are sorted in
        /// place by the table's RecordOrder, which requires the table to be an IImplTable.
        /// </summary>
        public static void Sort(RecordId[] recordIds, ITable table) {
            if( recordIds.Length == 0 ) {
                return;
            }

            (table as IImplTable).RecordOrder.Sort( recordIds );
        }

        #endregion
    }
}
