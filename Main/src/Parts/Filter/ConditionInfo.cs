/*
 * Holds a static table of display details (mark, menu mark, keyword, description) for each filter
 * operator, keyed by operator and an optional data type. The static constructor fills the table
 * through Add, and Get looks up the entry for the given data type first, then falls back to the
 * entry registered without a data type. Number and DateTime comparisons share operators and marks
 * but get their own wording.
 */
using System;
using System.Collections.Generic;
using DataStructure;
using DataStructure.Filter;

namespace Main.Parts.Filter
{
    /// <summary>
    ///     演算子の案内
    /// </summary>
    public class ConditionInfo
    {
        /// <summary>
        /// Entries whose key has no data type serve as the fallback for any type in Get; it is
        /// written only by Add.
        /// </summary>
        private static readonly Dictionary<Key, ConditionInfo> Dic = new Dictionary<Key, ConditionInfo>();

        /// <summary>
        ///     演算子
        /// </summary>
        public FilterOperator Operator { get; private set; }

        /// <summary>
        ///     マーク
        /// </summary>
        /// <remarks>
        ///     表示中の演算子に使用します。
        /// </remarks>
        public string Mark { get; private set; }

        /// <summary>
        ///     メニュー表示用のマーク
        /// </summary>
        public string MarkMenu { get; private set; }

        /// <summary>
        ///     キーワード
        /// </summary>
        /// <remarks>
        ///     メニューでは演算子この後に表示します。入力中の文字列のガイドにも使用します。
        /// </remarks>
        public string Keyword { get; private set; }

        /// <summary>
        ///     説明
        /// </summary>
        public string Description { get; private set; }

        static ConditionInfo()
        {
            // Operators registered without a type apply to every data type, while the comparison
            // and range operators below exist only for Number and DateTime, so Get returns null
            // for them with any other type.
            Add(FilterOperator.Equals, "＝", null, "一致", "指定の値と一致");
            Add(FilterOperator.NotEquals, "≠", null, "不一致", "指定の値と不一致");
            Add(FilterOperator.Contains, "：", null, "含む", "指定の値を含む");
            Add(FilterOperator.NotContains, "－", null, "含まない", "指定の値を含まない");
            Add(FilterOperator.StartsWith, "→", null, "始まる", "指定の値で始まる");
            Add(FilterOperator.EndsWith, "←", null, "終わる", "指定の値で終わる");
            Add(FilterOperator.GreaterThan, "＞", null, "超える", "指定の値を超える", DataType.Number);
            Add(FilterOperator.GreaterEqual, "≧", null, "以上", "指定の値以上", DataType.Number);
            Add(FilterOperator.LessThan, "＜", null, "未満", "指定の値未満", DataType.Number);
            Add(FilterOperator.LessEqual, "≦", null, "以下", "指定の値以下", DataType.Number);
            Add(FilterOperator.Range, "～", null, "範囲内", "指定の範囲内", DataType.Number);
            // These reuse the Number operators, but the DateTime type makes the keys distinct, so
            // nothing is overwritten.
            Add(FilterOperator.GreaterThan, "＞", null, "より後", "指定の値より後", DataType.DateTime);
            Add(FilterOperator.GreaterEqual, "≧", null, "以降", "指定の値以降", DataType.DateTime);
            Add(FilterOperator.LessThan, "＜", null, "より前", "指定の値より前", DataType.DateTime);
            Add(FilterOperator.LessEqual, "≦", null, "以前", "指定の値以前", DataType.DateTime);
            Add(FilterOperator.Range, "～", null, "期間内", "指定の期間内", DataType.DateTime);
        }

        private static void Add(FilterOperator op, string mark, string markMenu,
            string keyword, string description, DataType? dataType = null)
        {
            var key = new Key(op, dataType);
            // The indexer replaces any entry with an equal key. A null markMenu falls back to
            // mark, so with the current calls MarkMenu always equals Mark.
            Dic[key] = new ConditionInfo
            {
                Operator = op,
                Mark = mark,
                MarkMenu = markMenu ?? mark,
                Keyword = keyword,
                Description = description,
            };
        }

        /// <summary>
        ///     案内を取得する
        /// </summary>
        /// <param name="op">演算子</param>
        /// <param name="actualDataType">実データ - 型</param>
        /// <returns>案内</returns>
        public static ConditionInfo Get(FilterOperator op, DataType actualDataType)
        {
            // For example, GreaterThan with DateTime finds the "より後" entry here, while Equals with
            // Number misses and is found by the typeless lookup below.
            if (Dic.TryGetValue(new Key(op, actualDataType), out var info))
            {
                return info;
            }

            if (Dic.TryGetValue(new Key(op), out info))
            {
                return info;
            }

            // Reached when neither the typed nor the typeless key exists; callers receive null.
            return null;
        }

        private struct Key : IEquatable<Key>
        {
            private readonly FilterOperator _operator;
            private readonly DataType? _dataType;

            public Key(FilterOperator op, DataType? dataType = null)
            {
                _operator = op;
                _dataType = dataType;
            }

            public bool Equals(Key other)
            {
                // A null data type equals only another null, so typed and typeless keys never
                // match each other.
                return _operator == other._operator && _dataType == other._dataType;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (obj.GetType() != GetType()) return false;
                return Equals((Key) obj);
            }

            public override int GetHashCode()
            {
                // The data type is offset by one so that a null type hashes differently from type
                // value 0. Any hash collisions are settled by Equals.
                return ((_dataType == null ? 0 : (int) _dataType.Value + 1) << 8) | (int) _operator;
            }
        }
    }
}
