/*
 * Builds the immutable values the evaluator passes around and defines their types: empty, number,
 * bool, record, text and array. Every scalar reports Count 1 and returns itself from GetValue, so
 * code that walks arrays can treat a scalar as a one-element array. Dates are stored as numbers of
 * days from CalculationHelper.BaseDateTime. An accessor that a type cannot answer throws a program
 * error instead of converting, so callers must ask only for the view that matches the value's
 * type.
 */
using System;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算値の実装構造体。
    /// </summary>
    public static class CalculationValue
    {
        /// <summary>
        /// 空を返す。
        /// </summary>
        public static ICalculationValue GetEmpty()
        {
            return new CalculationEmptyValue();
        }

        /// <summary>
        /// 数値を返す。
        /// </summary>
        public static ICalculationValue Get(double d)
        {
            // NaN and infinities never become values; each is raised as its own kind of runtime
            // error.
            if (double.IsNaN(d))
            {
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.DoubleNaN, "数値計算エラーが発生しました。(無効な計算など)");
            }

            if (double.IsInfinity(d))
            {
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.DoubleInfinity, "数値計算エラーが発生しました。(0による除算など)");
            }

            return new CalculationNumberValue(d);
        }

        /// <summary>
        /// 日付を返す。
        /// </summary>
        public static ICalculationValue Get(DateTime dateTime)
        {
            try
            {
                // After TruncateSec, the offset from the base date is stored as fractional days,
                // so a moment 1 day and 12 hours after the base becomes 1.5.
                TimeSpan span = dateTime.TruncateSec() - CalculationHelper.BaseDateTime;
                return new CalculationNumberValue(span.TotalDays);
            }
            catch (ArgumentOutOfRangeException)
            {
                // 日付(DateTime)の値が範囲外の場合は、エラー値を返す。
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, "日付データの値が扱える範囲外です。");
            }
        }

        /// <summary>
        /// テキストを返す。
        /// </summary>
        public static ICalculationValue Get(string text)
        {
            // Null and empty text both become the empty value, so an empty string and a missing
            // value cannot be told apart afterwards.
            return string.IsNullOrEmpty(text) ? GetEmpty() : (ICalculationValue)new CalculationTextValue(text);
        }

        /// <summary>
        /// レコード値を返す。
        /// </summary>
        public static ICalculationValue Get(RecordId recordId)
        {
            // An empty record id likewise becomes the empty value.
            return recordId.IsEmpty ? GetEmpty() : (ICalculationValue)new CalculationRecordValue(recordId);
        }

        /// <summary>
        /// 真偽値を返す。
        /// </summary>
        public static ICalculationValue Get(bool b)
        {
            return new CalculationBoolValue(b);
        }

        /// <summary>
        /// 配列から配列値を返す。
        /// 配列がヌルか空の場合は空の値を返し、要素が1 つで空値の場合はその値を、それ以外は配列値を返す。
        /// </summary>
        public static ICalculationValue Get(ICalculationValue[] values)
        {
            // A single non-empty element is still wrapped, giving an array of count 1; only a lone
            // empty element is unwrapped.
            switch (values?.Length ?? 0)
            {
                case 0:
                    // ヌルや配列のサイズが 0 の場合は空の値を返す。
                    return GetEmpty();
                case 1 when values[0].IsEmpty:
                    // 要素が1 つで空値の場合は、その空値を返す。
                    return values[0];
            }

            // The array is stored as given, not copied.
            return new CalculationValueArray(values);
        }

        /// <summary>
        /// 中身が空の値。
        /// </summary>
        private struct CalculationEmptyValue : ICalculationValue
        {
            /// <summary>
            /// The empty value answers every accessor with a neutral result instead of throwing: 0,
            /// empty text, false, the empty record id or a null object.
            /// </summary>
            public bool IsEmpty => true;

            public double Number => 0;

            public string Text => string.Empty;

            public bool Bool => false;

            public RecordId RecordId => DataStructure.RecordId.Empty;

            public object Value => null;

            public int Count => 1;

            /// <summary>
            /// The index is ignored, so every position of a scalar reads the same value.
            /// </summary>
            public ICalculationValue GetValue(int index)
            {
                return this;
            }

            public override string ToString()
            {
                return "(empty)";
            }
        }

        private struct CalculationNumberValue : ICalculationValue
        {
            public bool IsEmpty => false;

            public double Number { get; }

            /// <summary>
            /// Text and RecordId are not defined for numbers and throw a program error.
            /// </summary>
            public string Text => CalculationHelper.ThrowProgramError<string>("CalculationNumberValue の Text 呼び出し");

            /// <summary>
            /// Any non-zero number, negatives included, counts as true.
            /// </summary>
            public bool Bool => !Number.Equals(0);

            public RecordId RecordId => CalculationHelper.ThrowProgramError<RecordId>("CalculationNumberValue の RecordId 呼び出し");

            public object Value => Number;

            public int Count => 1;

            public CalculationNumberValue(double value)
            {
                Number = value;
            }

            public ICalculationValue GetValue(int index)
            {
                return this;
            }

            public override string ToString()
            {
                return Number.ToString();
            }
        }

        public struct CalculationBoolValue : ICalculationValue
        {
            public bool IsEmpty => false;

            /// <summary>
            /// Bools convert to 1 or 0 and to TRUE or FALSE, which lets them be compared
            /// numerically.
            /// </summary>
            public double Number => Bool ? 1 : 0;

            public string Text => Bool ? "TRUE" : "FALSE";

            public bool Bool { get; }

            public RecordId RecordId => CalculationHelper.ThrowProgramError<RecordId>("CalculationBoolValue の RecordId 呼び出し");

            public object Value => Bool;

            public int Count => 1;

            public CalculationBoolValue(bool b)
            {
                Bool = b;
            }

            public ICalculationValue GetValue(int index)
            {
                return this;
            }

            public override string ToString()
            {
                return Bool.ToString();
            }
        }

        private struct CalculationRecordValue : ICalculationValue
        {
            public bool IsEmpty => false;

            /// <summary>
            /// A record's number is its id value, which is what the numeric comparer orders records
            /// by.
            /// </summary>
            public double Number => RecordId.Value;

            public string Text => CalculationHelper.ThrowProgramError<string>("CalculationRecordValue の Text 呼び出し");

            /// <summary>
            /// A record is always true, since Get(RecordId), the only place this private type is
            /// built, turns an empty id into the empty value.
            /// </summary>
            public bool Bool => true;

            public RecordId RecordId { get; }

            public object Value => RecordId;

            public int Count => 1;

            public CalculationRecordValue(RecordId recordId)
            {
                RecordId = recordId;
            }

            public ICalculationValue GetValue(int index)
            {
                return this;
            }

            public override string ToString()
            {
                return RecordId.ToString() ;
            }
        }

        private struct CalculationTextValue : ICalculationValue
        {
            public bool IsEmpty => false;

            /// <summary>
            /// Text values answer only Text and Value; number, bool and record access throw.
            /// </summary>
            public double Number => CalculationHelper.ThrowProgramError<double>("CalculationTextValue の Number 呼び出し");

            public string Text { get; }

            public bool Bool => CalculationHelper.ThrowProgramError<bool>("CalculationTextValue の Bool 呼び出し");

            public RecordId RecordId => CalculationHelper.ThrowProgramError<RecordId>("CalculationTextValue の RecordId 呼び出し");

            public object Value => Text;

            public int Count => 1;

            public CalculationTextValue(string text)
            {
                Text = text;
            }

            public ICalculationValue GetValue(int index)
            {
                return this;
            }

            public override string ToString()
            {
                return "\"" + Text + "\"";
            }
        }

        /// <summary>
        /// Unlike the scalars this is a class, and it has no scalar view, so every accessor except
        /// IsEmpty, Count and GetValue throws.
        /// </summary>
        private class CalculationValueArray : ICalculationValue
        {
            private readonly ICalculationValue[] _values;

            public bool IsEmpty => false;

            public double Number => CalculationHelper.ThrowProgramError<double>("CalculationValueArray の Number 呼び出し");

            public string Text => CalculationHelper.ThrowProgramError<string>("CalculationValueArray の Text 呼び出し");

            public bool Bool => CalculationHelper.ThrowProgramError<bool>("CalculationValueArray の Bool 呼び出し");

            public RecordId RecordId => CalculationHelper.ThrowProgramError<RecordId>("CalculationValueArray の RecordId 呼び出し");

            public object Value => CalculationHelper.ThrowProgramError<object>("CalculationValueArray の Value 呼び出し");

            public int Count => _values.Length;

            public CalculationValueArray(ICalculationValue[] values)
            {
                _values = values;
            }

            public ICalculationValue GetValue(int index)
            {
                try
                {
                    // An out-of-range index arises when element-by-element code reads past this
                    // array, for example index 3 of a 3-element array. It is reported as a runtime
                    // error that names this array's length.
                    return _values[index];
                }
                catch (IndexOutOfRangeException)
                {
                    throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, $"配列の要素数(={_values.Length})が不正です。配列同士の計算では要素数が一致する必要があります。");
                }
            }

            public override string ToString()
            {
                // Elements are shown through their own ToString, as in {1, "a", (empty)}.
                return "{" + string.Join(", ", _values.Cast<object>()) + "}";
            }
        }
    }
}
