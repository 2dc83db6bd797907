/*
 * Holds one immutable condition on a single field of a record and turns it into a predicate over
 * records. The static Create methods fill only the payload fields that their data type and
 * operator read, leaving the rest at null, zero or default. GetFilterFunc looks the field up in a
 * band and checks that its data type matches. It then asks GetOperationFunc for a per-value
 * comparison and wraps it in a per-record function that handles empty cells and multi-value cells.
 * Any of these steps can fail, and then GetFilterFunc returns null; Equals and GetHashCode take
 * every stored field into account.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using UtilitiesLib.Basic;

using static DataStructure.Filter.FilterOperator;

#endregion Using Directives

namespace DataStructure.Filter
{
    /// <summary>
    /// A value object whose fields are all readonly and set only through the private constructor,
    /// so an instance never changes after a factory returns it.
    /// </summary>
    public class FilterCondition : IEquatable<FilterCondition>
    {
        /// <summary>
        /// _fieldId names the field to read from each record. _actualDataType picks the comparison
        /// branch and must match the field's type in CheckDataType. _acceptNull is the result given
        /// for a record whose cell is null.
        /// </summary>
        private readonly FieldId _fieldId;
        private readonly DataType _actualDataType;
        private readonly FilterOperator _operator;
        private readonly bool _acceptNull;

        /// <summary>
        /// Payload fields, read by operator and data type: _text for LongText equality and the
        /// Contains, NotContains, StartsWith and EndsWith operators; _texts for ShortText equality;
        /// _num and _num2 for Number comparisons and ranges; _nums for Number equality; the two
        /// DateTimes for DateTime comparisons and ranges; _recordIds for link equality.
        /// </summary>
        private readonly string _text;
        private readonly string[] _texts;
        private readonly double _num;
        private readonly double _num2;
        private readonly double[] _nums;
        private readonly DateTime _dateTime;
        private readonly DateTime _dateTime2;
        /// <summary>
        /// When true, both the stored dates and each record value are cut to their date part before
        /// comparing, so the time of day is ignored.
        /// </summary>
        private readonly bool _isDateOnly;
        private readonly RecordId[] _recordIds;

        /// <summary>
        /// Optional parameters let each factory pass only its own payload. A null dateTime or
        /// dateTime2 leaves that field at default(DateTime), DateTime.MinValue, which Equals and
        /// GetHashCode still include.
        /// </summary>
        [SuppressMessage("ReSharper", "ParameterHidesMember")]
        private FilterCondition(FieldId fieldId, DataType actualDataType, FilterOperator op, bool acceptNull,
            string text = null, string[] texts = null, double num = 0.0, double num2 = 0.0, double[] nums = null,
            DateTime? dateTime = null, DateTime? dateTime2 = null, bool isDateOnly = false, RecordId[] recordIds = null)
        {
            _fieldId = fieldId;
            _actualDataType = actualDataType;
            _operator = op;
            _acceptNull = acceptNull;

            _text = text;
            _texts = texts;
            _num = num;
            _num2 = num2;
            _nums = nums;
            if (dateTime != null)
                _dateTime = dateTime.Value;
            if (dateTime2 != null)
                _dateTime2 = dateTime2.Value;
            _isDateOnly = isDateOnly;
            _recordIds = recordIds;
        }

        /// <summary>
        /// Sets only _text. ShortText Equals and NotEquals read _texts instead, so a text condition
        /// for those operators goes through CreateMultiText.
        /// </summary>
        public static FilterCondition CreateText(FieldId fieldId, DataType actualDataType, FilterOperator op,
            bool acceptNull, string text)
        {
            return new FilterCondition(fieldId, actualDataType, op, acceptNull, text);
        }

        /// <summary>
        /// Fixes the data type to ShortText; the texts are matched as any-of for Equals and none-of
        /// for NotEquals.
        /// </summary>
        public static FilterCondition CreateMultiText(FieldId fieldId, FilterOperator op, bool acceptNull,
            string[] texts)
        {
            return new FilterCondition(fieldId, DataType.ShortText, op, acceptNull, null, texts);
        }

        /// <summary>
        /// Sets _num only, which the GreaterThan, GreaterEqual, LessThan and LessEqual branches
        /// read; Number Equals and NotEquals read _nums, which only CreateMultiDouble sets.
        /// </summary>
        public static FilterCondition CreateNumber(FieldId fieldId, FilterOperator op, bool acceptNull, double num)
        {
            return new FilterCondition(fieldId, DataType.Number, op, acceptNull, null, null, num);
        }

        public static FilterCondition CreateMultiDouble(FieldId fieldId, FilterOperator op, bool acceptNull,
            double[] nums)
        {
            return new FilterCondition(fieldId, DataType.Number, op, acceptNull, null, null, 0, 0, nums);
        }

        /// <summary>
        /// Always uses the Range operator. Both bounds are inclusive, so if num1 rounds above num2,
        /// no value can match.
        /// </summary>
        public static FilterCondition CreateNumberRange(FieldId fieldId, bool acceptNull, double num1, double num2)
        {
            return new FilterCondition(fieldId, DataType.Number, Range, acceptNull, num: num1, num2: num2);
        }

        /// <summary>
        /// With isDateOnly, comparisons work on the date part of both the stored value and the
        /// record value.
        /// </summary>
        public static FilterCondition CreateDateTime(FieldId fieldId, FilterOperator op, bool acceptNull,
            DateTime dateTime, bool isDateOnly)
        {
            return new FilterCondition(fieldId, DataType.DateTime, op, acceptNull, dateTime: dateTime,
                isDateOnly: isDateOnly);
        }

        /// <summary>
        /// Inclusive at both ends, like CreateNumberRange. With isDateOnly, a value at any time on
        /// dateTime2's day still passes, because only its date is compared.
        /// </summary>
        public static FilterCondition CreateDateTimeRange(FieldId fieldId, bool acceptNull, DateTime dateTime1,
            DateTime dateTime2, bool isDateOnly)
        {
            return new FilterCondition(fieldId, DataType.DateTime, Range, acceptNull, dateTime: dateTime1,
                dateTime2: dateTime2, isDateOnly: isDateOnly);
        }

        /// <summary>
        /// Takes the data type as a parameter so the condition can be TableLink or AutoLink;
        /// CheckDataType treats the two as interchangeable.
        /// </summary>
        public static FilterCondition CreateMultiLink(FieldId fieldId, DataType actualDataType, FilterOperator op,
            bool acceptNull, RecordId[] recordIds)
        {
            return new FilterCondition(fieldId, actualDataType, op, acceptNull, recordIds: recordIds);
        }

        /// <summary>
        /// Builds the predicate for one band. It returns null, not a match-all function, when the
        /// band has no such field, the field's type does not fit _actualDataType, or no comparison
        /// exists for this operator and type, so callers must handle null.
        /// </summary>
        internal Func<IRecord, bool> GetFilterFunc(IBand band)
        {
            // Get Field
            var fieldId = _fieldId;
            IField field = band.GetField(fieldId);
            if (field == null)
                return null;
            // The type check runs before the comparison is built, so the casts inside the lambdas
            // rely on the field holding values of the checked type.
            if (!CheckDataType(field))
                return null;

            // Get Operation
            Func<object, bool> compFunc = GetOperationFunc();
            if (compFunc == null)
                return null;

            // Return function
            bool acceptNull = _acceptNull;
            // For a single-value field, a null cell yields acceptNull and any other value goes
            // straight to the comparison.
            if (!field.IsMultiValue)
            {
                return record =>
                {
                    object obj = record.GetCell(fieldId, false);
                    if (obj == null)
                        return acceptNull;
                    return compFunc(obj);
                };
            }
            // A multi-value cell is cast to Array. For operators that IsPositive accepts, the
            // record passes when at least one non-null item matches, and null items never count as
            // a match. For example, Equals "a" on ["b", "a"] is true.
            if (FilterUtility.IsPositive(_operator))
            {
                return record =>
                {
                    object obj = record.GetCell(fieldId, false);
                    if (obj == null)
                        return acceptNull;
                    return ((Array) obj).Cast<object>().Any(item => item != null && compFunc(item));
                };
            }
            // Other operators must hold for every item, with null items passing; an empty array
            // passes as well. For example, NotEquals "a" on ["b", null] is true, and on ["a", "b"]
            // it is false.
            return record =>
            {
                object obj = record.GetCell(fieldId, false);
                if (obj == null)
                    return acceptNull;
                return ((Array) obj).Cast<object>().All(item => item == null || compFunc(item));
            };
        }

        /// <summary>
        /// Compares the field's actual type with the one fixed at creation. The two link types
        /// match each other in either direction, and every other type must match exactly, so a
        /// LongText condition rejects a ShortText field.
        /// </summary>
        private bool CheckDataType(IField field)
        {
            DataType dataType = field.GetActualDataType();
            switch (dataType)
            {
                case DataType.TableLink:
                case DataType.AutoLink:
                    return _actualDataType == DataType.TableLink || _actualDataType == DataType.AutoLink;

                default:
                    return dataType == _actualDataType;
            }
        }

        /// <summary>
        /// Picks the comparison by operator first and data type second. It returns a closure over
        /// locals and over hash sets built here once, so each record costs only a cast and a
        /// lookup. A type that an inner switch does not list breaks out to the final null.
        /// </summary>
        private Func<object, bool> GetOperationFunc()
        {
            string text = _text;
            double num = _num;
            double num2 = _num2;
            // The stored dates are truncated once here, so the lambdas below only need to cut the
            // record value.
            DateTime dateTime = _isDateOnly ? _dateTime.Date : _dateTime;
            DateTime dateTime2 = _isDateOnly ? _dateTime2.Date : _dateTime2;
            switch (_operator)
            {
                case FilterOperator.Equals:
                    switch (_actualDataType)
                    {
                        // ShortText reads _texts, and duplicates collapse in the set: texts
                        // {"a","a"} give Count 1 and a plain comparison with "a". An empty array
                        // matches nothing.
                        case DataType.ShortText:
                            VerifyTexts();
                            var stringSet = new HashSet<string>(_texts);
                            switch (stringSet.Count)
                            {
                                case 0:
                                    return val => false;
                                case 1:
                                    // With Count 1, every entry equals the single set member, so
                                    // the first element stands for all of them.
                                    string text0 = _texts[0];
                                    return val => (string) val == text0;

                                default:
                                    return val => stringSet.Contains((string) val);
                            }

                        case DataType.LongText:
                            // LongText compares with the single _text through object equality, so
                            // a value that is not a string never matches.
                            return val => Equals(val, text);

                        case DataType.Number:
                            // Both the wanted numbers and each record value go through
                            // RoundToCompare, so values that round to the same number match even
                            // when their raw doubles differ.
                            var doubleSet = new HashSet<double>(
                                _nums.Select(ObjectUtility.RoundToCompare));
                            switch (doubleSet.Count)
                            {
                                case 0:
                                    return val => false;
                                case 1:
                                    // The set holds rounded values, so the record value is rounded
                                    // before Equals compares it with this one.
                                    var num0 = doubleSet.First();
                                    return val => ObjectUtility.RoundToCompare((double) val).Equals(num0);
                                default:
                                    return val => doubleSet.Contains(ObjectUtility.RoundToCompare((double) val));
                            }

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                // dateTime is already truncated, so this matches any time on that
                                // day.
                                return val => ((DateTime) val).Date == dateTime;
                            }
                            // Without isDateOnly, the match must be exact to the tick.
                            return val => Equals(val, dateTime);

                        case DataType.TableLink:
                        case DataType.AutoLink:
                            // Link equality works like ShortText: an any-of set of record ids,
                            // where an empty set matches nothing and duplicates collapse.
                            var recordIdSet = new HashSet<RecordId>(_recordIds);
                            switch (recordIdSet.Count)
                            {
                                case 0:
                                    return val => false;
                                case 1:
                                    var recordId0 = _recordIds[0];
                                    return val => (RecordId) val == recordId0;

                                default:
                                    return val => recordIdSet.Contains((RecordId) val);
                            }
                    }

                    break;
                // Mirrors Equals with each result negated, so an empty set matches every value,
                // and duplicates collapse again.
                case NotEquals:
                    switch (_actualDataType)
                    {
                        case DataType.ShortText:
                            VerifyTexts();
                            var stringSet = new HashSet<string>(_texts);
                            switch (stringSet.Count)
                            {
                                case 0:
                                    return val => true;
                                case 1:
                                    string text0 = _texts[0];
                                    return val => (string) val != text0;

                                default:
                                    return val => !stringSet.Contains((string) val);
                            }

                        case DataType.LongText:
                            return val => !Equals(val, text);

                        case DataType.Number:
                            var doubleSet = new HashSet<double>(
                                _nums.Select(ObjectUtility.RoundToCompare));
                            switch (doubleSet.Count)
                            {
                                case 0:
                                    return val => true;
                                case 1:
                                    var num0 = doubleSet.First();
                                    return val => !ObjectUtility.RoundToCompare((double) val).Equals(num0);
                                default:
                                    return val => !doubleSet.Contains(ObjectUtility.RoundToCompare((double) val));
                            }

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                return val => ((DateTime) val).Date != dateTime;
                            }
                            return val => !Equals(val, dateTime);

                        case DataType.TableLink:
                        case DataType.AutoLink:
                            var recordIdSet = new HashSet<RecordId>(_recordIds);
                            switch (recordIdSet.Count)
                            {
                                case 0:
                                    return val => true;
                                case 1:
                                    var recordId0 = _recordIds[0];
                                    return val => (RecordId) val != recordId0;

                                default:
                                    return val => !recordIdSet.Contains((RecordId) val);
                            }
                    }

                    break;
                // The text operators read only _text and cast the value to string without looking
                // at _actualDataType; CheckDataType has already matched the field to that type.
                case Contains:
                    return val => ((string) val).Contains(text);

                case NotContains:
                    return val => !((string) val).Contains(text);

                case StartsWith:
                    return val => ((string) val).StartsWith(text);

                case EndsWith:
                    return val => ((string) val).EndsWith(text);

                // The ordering operators read _num or the first date. The number is rounded once
                // here, and the record value is rounded on each call, so both sides go through the
                // same rounding.
                case GreaterThan:
                    switch (_actualDataType)
                    {
                        case DataType.Number:
                            var compNum = ObjectUtility.RoundToCompare(num);
                            return val => ObjectUtility.RoundToCompare((double) val) > compNum;

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                return val => ((DateTime) val).Date > dateTime;
                            }
                            return val => (DateTime) val > dateTime;
                    }

                    break;
                case GreaterEqual:
                    switch (_actualDataType)
                    {
                        case DataType.Number:
                            var compNum = ObjectUtility.RoundToCompare(num);
                            return val => ObjectUtility.RoundToCompare((double) val) >= compNum;

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                return val => ((DateTime) val).Date >= dateTime;
                            }
                            return val => (DateTime) val >= dateTime;
                    }

                    break;
                case LessThan:
                    switch (_actualDataType)
                    {
                        case DataType.Number:
                            var compNum = ObjectUtility.RoundToCompare(num);
                            return val => ObjectUtility.RoundToCompare((double) val) < compNum;

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                return val => ((DateTime) val).Date < dateTime;
                            }
                            return val => (DateTime) val < dateTime;
                    }

                    break;
                case LessEqual:
                    switch (_actualDataType)
                    {
                        case DataType.Number:
                            var compNum = ObjectUtility.RoundToCompare(num);
                            return val => ObjectUtility.RoundToCompare((double) val) <= compNum;

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                return val => ((DateTime) val).Date <= dateTime;
                            }
                            return val => (DateTime) val <= dateTime;
                    }

                    break;
                // Range is inclusive at both ends: with num 1 and num2 3, a value that rounds to 1
                // or 3 passes, and one that rounds above 3 does not.
                case Range:
                    switch (_actualDataType)
                    {
                        case DataType.Number:
                            var compNum = ObjectUtility.RoundToCompare(num);
                            var compNum2 = ObjectUtility.RoundToCompare(num2);
                            return val =>
                            {
                                var round = ObjectUtility.RoundToCompare((double) val);
                                return compNum <= round && round <= compNum2;
                            };

                        case DataType.DateTime:
                            if (_isDateOnly)
                            {
                                // Only the record value is truncated here; both bounds already
                                // were.
                                return val => dateTime <= ((DateTime) val).Date && ((DateTime) val).Date <= dateTime2;
                            }
                            return val => dateTime <= (DateTime) val && (DateTime) val <= dateTime2;
                    }

                    break;
            }
            // Reached for any operator and type pair without a branch, such as GreaterThan on
            // text; GetFilterFunc turns this into a null predicate.
            return null;
        }

        /// <inheritdoc />
        public bool Equals(FilterCondition other)
        {
            // Compares every field, arrays through ObjectUtility.ArrayEquals and doubles through
            // double.Equals, under which NaN equals NaN.
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return _fieldId == other._fieldId
                   && _actualDataType == other._actualDataType
                   && _operator == other._operator
                   && _acceptNull == other._acceptNull
                   && string.Equals(_text, other._text)
                   && ObjectUtility.ArrayEquals(_texts, other._texts)
                   && _num.Equals(other._num)
                   && _num2.Equals(other._num2)
                   && ObjectUtility.ArrayEquals(_nums, other._nums)
                   && _dateTime.Equals(other._dateTime)
                   && _dateTime2.Equals(other._dateTime2)
                   && _isDateOnly == other._isDateOnly
                   && ObjectUtility.ArrayEquals(_recordIds, other._recordIds);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // The exact type check means an instance of a derived class never equals a plain
            // FilterCondition here.
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((FilterCondition) obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Combines the fields by multiplying by 397 and XORing. _texts adds the sum of its
            // element hashes, so reordering the array gives the same value, while _nums and
            // _recordIds add only their lengths; conditions that differ only in those elements
            // therefore collide.
            int hashCode = _fieldId.GetHashCode();
            hashCode = (hashCode*397) ^ (int) _actualDataType;
            hashCode = (hashCode*397) ^ (int) _operator;
            hashCode = (hashCode*397) ^ _acceptNull.GetHashCode();
            hashCode = (hashCode*397) ^ (_text?.GetHashCode() ?? 0);
            hashCode = (hashCode*397) ^ (_texts == null ? 0 : _texts.Aggregate(0, (h, t) => unchecked(h + (t?.GetHashCode() ?? 0))));
            hashCode = (hashCode*397) ^ _num.GetHashCode();
            hashCode = (hashCode*397) ^ _num2.GetHashCode();
            hashCode = (hashCode*397) ^ (_nums?.Length ?? 0);
            hashCode = (hashCode*397) ^ _dateTime.GetHashCode();
            hashCode = (hashCode*397) ^ _dateTime2.GetHashCode();
            hashCode = (hashCode*397) ^ _isDateOnly.GetHashCode();
            hashCode = (hashCode*397) ^ (_recordIds?.Length ?? 0);
            return hashCode;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyText()
        {
        }

        private void VerifyTexts()
        {
        }

        /// <summary>
        /// Appends a one-line description, for example [Price]Range(1)-(3)+null.
        /// Conditional("DEBUG") removes calls to it in builds without that symbol. It looks the
        /// field up for its name and throws ArgumentOutOfRangeException for a data type it has no
        /// format for.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal void Dump(StringBuilder buf, IBand band)
        {
            IField field = band.GetField(_fieldId);
            buf.AppendFormat("[{0}]{1}", field.GetName(), _operator);
            switch (_actualDataType)
            {
                case DataType.ShortText:
                case DataType.LongText:
                    // A ShortText condition prints its texts joined by |, and a LongText one
                    // prints its single _text.
                    buf.AppendFormat("\"{0}\"", _texts != null ? string.Join("|", _texts) : _text);
                    break;

                case DataType.Number:
                    // Prints _nums joined by | when set, otherwise the single _num, with _num2
                    // added after a dash for Range.
                    buf.AppendFormat("({0})", _nums != null ? string.Join("|", _nums) : _num.ToString());
                    if (_operator == Range)
                        buf.AppendFormat("-({0})", _num2);
                    break;

                case DataType.DateTime:
                    buf.AppendFormat("({0})", _dateTime);
                    if (_operator == Range)
                        buf.AppendFormat("-({0})", _dateTime2);
                    if (_isDateOnly)
                        buf.Append(":Date");
                    break;

                case DataType.TableLink:
                case DataType.AutoLink:
                    // Without record ids, it prints the placeholder (???) inside the parentheses.
                    buf.AppendFormat("({0})", _recordIds != null ? string.Join("|", _recordIds) : "(???)");
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (_acceptNull)
                buf.Append("+null");
        }
    }
}
