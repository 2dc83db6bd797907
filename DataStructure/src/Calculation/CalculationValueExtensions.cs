/*
 * Extension helpers for reading calculation values: converting a day count back to a DateTime,
 * taking a record id, and walking array values one level or several levels deep.
 */
using System.Collections.Generic;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    public static class CalculationValueExtensions
    {
        public static System.DateTime GetDateTime(this ICalculationValue value)
        {
            double days;
            System.DateTime target;

            try
            {
                days = value.Number;
                target = CalculationHelper.BaseDateTime;
                // Reverses CalculationValue.Get(DateTime): 1.5 becomes the base date plus 1 day
                // and 12 hours, then passes through TruncateSec. AddDays throws when the result
                // falls outside DateTime's range, and the catch turns that into a runtime error.
                target = target.AddDays(days).TruncateSec();
            }
            catch (System.ArgumentOutOfRangeException)
            {
                // 値の範囲外のため日付データとして扱えない場合。
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, "値が範囲外のため日付データとして扱えません。");
            }

            return target;
        }

        public static RecordId GetRecordId(this ICalculationValue value, TableId linkTableId)
        {
            // linkTableId は使用せず、値の持つ RecordId を返す。
            return value.RecordId;
        }

        /// <summary>
        /// CalculationValue() に含まれる、要素数が1 の場合は自身、要素数が Count の場合は配列の
        /// 要素を列挙する。
        /// </summary>
        public static IEnumerable<ICalculationValue> GetValues(this ICalculationValue value)
        {
            // Count is read once. A scalar yields itself once, and an array yields each of its
            // elements.
            for (int i = 0, n = value.Count; i < n; i++)
            {
                yield return value.GetValue(i);
            }
        }

        /// <summary>
        /// 配列の配列など、階層もある配列に対して、指定された階層までの値を列挙します。
        /// </summary>
        public static IEnumerable<ICalculationValue> AllElements(this ICalculationValue arrValue, int arrLayer)
        {
            // Layer 0 yields the whole value as one element without unpacking it.
            if (arrLayer == 0)
            {
                yield return arrValue;
            }
            else
            {
                // The walk is breadth-first: each queued entry carries how many layers remain, and
                // entries at layer 1 yield their elements. For example, {{1, 2}, {3}} with layer 2
                // yields 1, 2, 3, while with layer 1 it yields the two inner arrays.
                var valueQueue = new Queue<CalcValueAndLayer>();
                valueQueue.Enqueue(new CalcValueAndLayer(arrValue, arrLayer));

                while (valueQueue.Count > 0)
                {
                    // 計算対象がリーフ = レイヤー == 1 の場合は配列要素から値を返す。
                    var currentValueAndLayer = valueQueue.Dequeue();

                    if (currentValueAndLayer.Layer <= 1)
                    {
                        foreach (ICalculationValue leaf in currentValueAndLayer.Value.GetValues())
                        {
                            yield return leaf;
                        }

                        continue;
                    }

                    // 次の階層の配列要素を追加する。
                    int nextLayer = currentValueAndLayer.Layer - 1;
                    // A scalar met above the leaf layer passes down unchanged, because a scalar's
                    // GetValues returns the scalar itself.
                    foreach (ICalculationValue next in currentValueAndLayer.Value.GetValues())
                    {
                        valueQueue.Enqueue(new CalcValueAndLayer(next, nextLayer));
                    }
                }
            }
        }

        /// <summary>
        /// 階層ごとの要素列挙用に、値と階層を保持する型。
        /// </summary>
        private struct CalcValueAndLayer
        {
            public ICalculationValue Value { get; }

            public int Layer { get; }

            public CalcValueAndLayer(ICalculationValue value, int layer)
            {
                Value = value;
                Layer = layer;
            }
        }
    }
}
