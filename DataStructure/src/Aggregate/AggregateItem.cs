/*
 * Computes one summary value (count, minimum, maximum, sum, average, variance or standard
 * deviation) for one field over a list of root records. GetCalcType picks a calculator from the
 * aggregate type and the field's actual data type. Aggregate walks each root record with
 * RecordCellTraverser and feeds every non-null cell value into that calculator. It then stores the
 * calculator's result and data type, which GetResultString formats, so GetResultString must run
 * after Aggregate. An unsupported type pair yields no calculator and leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using DataStructure.Conversion;
using DataStructure.Util;

namespace DataStructure.Aggregate
{
    /// <summary>
    /// 集計項目
    /// </summary>
    public class AggregateItem
    {
        /// <summary>
        /// フィールドID
        /// </summary>
        public FieldId FieldId { get; }

        /// <summary>
        /// 集計の種類
        /// </summary>
        public AggregateType AggregateType { get; }

        /// <summary>
        /// 存在しないかどうか
        /// </summary>
        public bool IsNotExist { get; private set; } = false; // フィールドがなかった場合

        /// <summary>
        /// 集計結果
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// 集計結果用のデータ型
        /// </summary>
        public DataType ResultDataType { get; private set; }

        /// <summary>
        /// 集計項目クラスのコンストラクタ
        /// </summary>
        public AggregateItem(FieldId fieldId, AggregateType aggregateType)
        {
            FieldId = fieldId;
            AggregateType = aggregateType;
        }

        /// <summary>
        /// 集計の種類から名前を取得する
        /// </summary>
        public static string GetAggregateTypeName(AggregateType aggregateType)
        {
            return NameAttribute.GetName(aggregateType);
        }

        /// <summary>
        /// 集計に使用する値の初期状態の書式取得
        /// </summary>
        /// <param name="table">テーブル</param>
        /// <returns>値の書式</returns>
        public ICellValueFormat GetInitialValueFormat(ITable table)
        {
            var field = table.GetField(FieldId);
            if (field == null) { return null; }
            // A null calculator means the type pair is unsupported, and the ?. operator then
            // returns null just as a missing field does.
            var calc = GetCalcType(AggregateType, field.GetActualDataType());
            return calc?.GetInitialValueFormat(field);
        }

        /// <summary>
        /// 集計実行
        /// </summary>
        /// <param name="table">テーブル</param>
        /// <param name="recordList">集計対象レコードリスト(ルートレコード)</param>
        public void Aggregate(ITable table, IList<IRootRecord> recordList)
        {
            // Result is cleared first so an early return below never leaves a value from an
            // earlier call.
            Result = null;
            var field = table.GetField(FieldId);
            if (field == null)
            {
                // The field is not in the table, so the item is flagged and Result stays null.
                IsNotExist = true;
                return;
            }

            var actualDataType = field.GetActualDataType();
            var calc = GetCalcType(AggregateType, actualDataType);
            if (calc == null)
            {
                // The aggregate type cannot apply to this data type, so Result stays null and
                // ResultDataType is left as it was.
                return;
            }

            // A multi-value field hands each cell over as an Array, so MultiProcess walks its
            // elements; SingleProcess takes the cell as one value. The cast gives the conditional
            // a common delegate type.
            var action = field.IsMultiValue ? calc.MultiProcess : (Action<IRecord, IField, object>)calc.SingleProcess;
            var traverser = new RecordCellTraverser(field);
            // One calculator accumulates across every root record, so the result covers the whole
            // list rather than each record separately.
            foreach (var rootRecord in recordList)
            {
                traverser.TraverseData(rootRecord, action);
            }
            // GetResult gives null when too few values were added, for example when no cell was
            // non-null.
            Result = calc.GetResult();
            ResultDataType = calc.GetDataType();
        }

        /// <summary>
        /// 集計結果の文字列表現の取得
        /// </summary>
        /// <param name="valueFormat">表示書式</param>
        /// <returns>結果文字列</returns>
        public string GetResultString(ICellValueFormat valueFormat)
        {
            // Only Number and DateTime results are formatted; Count, Sum and the spread measures
            // report Number through the base GetDataType. Any other type, or a null or mistyped
            // Result, gives the empty string.
            switch (ResultDataType)
            {
                case DataType.Number:
                    if (Result is double num)
                    {
                        return CellValueFormatter.ToStringDouble(num, valueFormat);
                    }
                    break;
                case DataType.DateTime:
                    if (Result is DateTime dt)
                    {
                        return CellValueFormatter.ToStringDateTime(dt, valueFormat);
                    }
                    break;
            }
            return "";
        }

        /// <summary>
        /// 集計の種類とデータ型から、調整後の集計の種類を取得する
        /// </summary>
        public AggregateType GetAdjustedAggregateType(DataType actualDataType)
        {
            // Falls back to Count because CountType accepts any data type; for example, Sum
            // requested on a DateTime field becomes Count.
            if (GetCalcType(AggregateType, actualDataType) != null) { return AggregateType; }
            return AggregateType.Count;
        }

        /// <summary>
        /// 集計の種類とデータ型から、集計計算処理用のオブジェクトを取得する
        /// </summary>
        internal static BaseType GetCalcType(AggregateType aggregateType, DataType actualDataType)
        {
            // Sum, Avg and the four spread measures need Number, Min and Max take Number or
            // DateTime, and Count takes any type; every other pair returns null. Each call builds
            // a new calculator, so no totals carry over between runs.
            switch (aggregateType)
            {
                case AggregateType.Sum:
                case AggregateType.Avg:
                    if (actualDataType == DataType.Number)
                    {
                        return new SumAvgType(aggregateType == AggregateType.Avg);
                    }
                    break;
                case AggregateType.StDevP:
                case AggregateType.StDev:
                case AggregateType.VarP:
                case AggregateType.Var:
                    if (actualDataType == DataType.Number)
                    {
                        var isVar = aggregateType == AggregateType.Var || aggregateType == AggregateType.VarP;
                        // sub is subtracted from the count to get the divisor: 0 for the
                        // population forms (StDevP, VarP) divides by n, and 1 for the sample forms
                        // divides by n-1.
                        var sub = aggregateType == AggregateType.StDevP || aggregateType == AggregateType.VarP ? 0 : 1;
                        return new StDevVarType(isVar, sub);
                    }
                    break;
                case AggregateType.Min:
                    switch (actualDataType)
                    {
                        case DataType.Number:
                            return new MinType<double>();
                        case DataType.DateTime:
                            return new MinType<DateTime>();
                    }
                    break;
                case AggregateType.Max:
                    switch (actualDataType)
                    {
                        case DataType.Number:
                            return new MaxType<double>();
                        case DataType.DateTime:
                            return new MaxType<DateTime>();
                    }
                    break;
                case AggregateType.Count:
                    return new CountType();
            }

            return null;
        }

        /// <summary>
        /// 集計計算処理のための基本クラス
        /// </summary>
        internal abstract class BaseType
        {
            /// <summary>
            /// Receives the field's own format and returns the format used to show the result.
            /// </summary>
            public abstract ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat);

            public abstract void AddValue(object value);

            public abstract object GetResult();

            /// <summary>
            /// Number by default; Min and Max override this to report DateTime when they compare
            /// DateTime values.
            /// </summary>
            public virtual DataType GetDataType()
            {
                return DataType.Number;
            }

            public void SingleProcess(IRecord record, IField field, object cell)
            {
                // Null cells are skipped, so they are never counted, not even by Count.
                if (cell == null) { return; }
                AddValue(cell);
            }

            public void MultiProcess(IRecord record, IField field, object cell)
            {
                // A cell that is not an Array is ignored entirely, and null elements inside an
                // array are skipped.
                if (cell is Array array)
                {
                    foreach (var value in array)
                    {
                        if (value != null)
                        {
                            AddValue(value);
                        }
                    }
                }
            }
        }

        private class SumAvgType : BaseType
        {
            private readonly bool _isAvg;
            private double _sum;
            private int _count;

            public SumAvgType(bool isAvg)
            {
                _isAvg = isAvg;
            }

            public override ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat)
            {
                // Sum and average keep the field's own number format through a copy.
                return CellValueFormat.Copy(valueFormat);
            }

            public override void AddValue(object value)
            {
                // Values that are not double are ignored, so they change neither the sum nor the
                // count.
                if (value is double num)
                {
                    _sum += num;
                    _count++;
                }
            }

            public override object GetResult()
            {
                // Null when nothing was added; for example, 2, 4 and 9 give a sum of 15 and an
                // average of 15 / 3 = 5.
                if (_count == 0) { return null; }
                return _isAvg ? _sum / _count : _sum;
            }
        }

        private class StDevVarType : BaseType
        {
            private readonly bool _isVar;
            private readonly int _sub;
            /// <summary>
            /// Every value is kept because the mean must be known before the squared deviations can
            /// be summed.
            /// </summary>
            private readonly List<double> _list = new List<double>();

            public StDevVarType(bool isVar, int sub)
            {
                _isVar = isVar;
                _sub = sub;
            }

            public override ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat)
            {
                // The spread measures use a new default format instead of the field's format.
                return new CellValueFormat();
            }

            public override void AddValue(object value)
            {
                if (value is double num)
                {
                    _list.Add(num);
                }
            }

            public override object GetResult()
            {
                var count = _list.Count;
                // More than sub values are needed: at least 2 for the sample forms and at least 1
                // for the population forms; otherwise the result is null.
                if (count <= _sub) { return null; }
                var avg = _list.Average();
                var variance = _list.Sum(d =>
                {
                    var a = d - avg;
                    return a * a;
                }) / (count - _sub);
                return _isVar ? variance : Math.Sqrt(variance);
            }
        }

        private class MinType<T> : BaseType where T : IComparable<T>
        {
            private bool _hasSet;
            private T _min;

            public override DataType GetDataType()
            {
                // DateTime instances report DateTime so that GetResultString formats the result as
                // a date.
                return typeof(T) == typeof(DateTime) ? DataType.DateTime : DataType.Number;
            }

            public override ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat)
            {
                return CellValueFormat.Copy(valueFormat);
            }

            public override void AddValue(object value)
            {
                // Values of another type are ignored. _hasSet tells "nothing yet" apart from
                // default(T), so the first value is taken as it is, without a comparison.
                if (value is T tvalue)
                {
                    if (_hasSet)
                    {
                        if (tvalue.CompareTo(_min) < 0)
                        {
                            _min = tvalue;
                        }
                    }
                    else
                    {
                        _hasSet = true;
                        _min = tvalue;
                    }
                }
            }

            public override object GetResult()
            {
                // Boxes the minimum, or returns null when no value was added.
                return _hasSet ? (object)_min : null;
            }
        }

        private class MaxType<T> : BaseType where T : IComparable<T>
        {
            private bool _hasSet;
            private T _max;

            public override DataType GetDataType()
            {
                return typeof(T) == typeof(DateTime) ? DataType.DateTime : DataType.Number;
            }

            public override ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat)
            {
                return CellValueFormat.Copy(valueFormat);
            }

            public override void AddValue(object value)
            {
                if (value is T tvalue)
                {
                    if (_hasSet)
                    {
                        // The comparison is strict, so a tie keeps the value already held.
                        if (tvalue.CompareTo(_max) > 0)
                        {
                            _max = tvalue;
                        }
                    }
                    else
                    {
                        _hasSet = true;
                        _max = tvalue;
                    }
                }
            }

            public override object GetResult()
            {
                return _hasSet ? (object)_max : null;
            }
        }

        private class CountType : BaseType
        {
            private int _count;

            /// <summary>
            /// A count is not in the field's units, so it uses a new default format.
            /// </summary>
            public override ICellValueFormat GetInitialValueFormat(ICellValueFormat valueFormat)
            {
                return new CellValueFormat();
            }

            public override void AddValue(object value)
            {
                // Counts every value passed in, whatever its type; each non-null element of a
                // multi-value cell counts separately.
                _count++;
            }

            public override object GetResult()
            {
                // Returned as double so that the Number case of GetResultString matches; with no
                // values the result is 0, not null.
                return (double)_count;
            }
        }
    }
}
