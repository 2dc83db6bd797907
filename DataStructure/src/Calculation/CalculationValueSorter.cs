/*
 * Sorts a value array by one or more key arrays, each with its own direction and value type.
 * Per-key settings are filled in by index through the setters. CreateParam copies each key's
 * direction and comparison into a CalculationValueSorterParam. Sort then orders the positions 0 to
 * n-1 with that parameter as comparer and picks the values in that order.
 */
using System;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    /// <summary>
    /// キー配列をもとに計算値配列を並べ替えるための、キー配列ごとの設定を保持する型。
    /// </summary>
    public class CalculationValueSorter
    {
        private readonly ByArraySetting[] _byArraySetting;
        private readonly string _identifier;

        public CalculationValueSorter(int byArrayCount, string identifier)
        {
            // There is one setting per key array, each starting ascending with no functions; every
            // index passed to the other members must be below byArrayCount.
            _byArraySetting = new ByArraySetting[byArrayCount];
            for (int i = 0; i < byArrayCount; i++)
            {
                _byArraySetting[i] = new ByArraySetting();
            }

            _identifier = identifier;
        }

        public void SetSortOrder(int index, double sortOrder)
        {
            ByArraySetting setting = _byArraySetting[index];

            setting.SortOrder = IntSortOrder(sortOrder);
            // Records that a fixed direction was given, which IsSetSortOrder reports separately
            // from SortOrderFunc.
            setting.IsSetSortOrder = true;
        }

        public bool IsSetSortOrder(int index)
        {
            return _byArraySetting[index].IsSetSortOrder;
        }

        public void SetSortOrderFunc(int index, CalculationHelper.CalculationFunc func)
        {
            _byArraySetting[index].SortOrderFunc = func;
        }

        public void SetByArrayFunc(int index, CalculationHelper.CalculationFunc func, CalcValueType calcType)
        {
            ByArraySetting setting = _byArraySetting[index];

            setting.ByArrayFunc = func;
            // The comparison is fixed here from the key's value type; until this is called, that
            // key's CompareFunc is null.
            setting.CompareFunc = CalculationValueCompareFunc.Get(calcType);
        }

        public CalculationValueSorterParam CreateParam()
        {
            // Only SortOrder and CompareFunc are copied; the key-array and sort-order functions
            // stay on this sorter and are run through GetByArray and GetSortOrder.
            CalculationValueSorterParam.ByArrayData[] arr = _byArraySetting.Select(GetByArrayData).ToArray();
            return new CalculationValueSorterParam(this, arr);
        }

        private CalculationValueSorterParam.ByArrayData GetByArrayData(ByArraySetting setting)
        {
            return new CalculationValueSorterParam.ByArrayData
            {
                SortOrder = setting.SortOrder,
                CompareFunc = setting.CompareFunc,
            };
        }

        private int IntSortOrder(double sortOrder)
        {
            // The same rule as in the comparer applies: after rounding, only 1 or -1 is accepted.
            sortOrder = sortOrder.RoundToCompare();
            if (sortOrder == 1)
            {
                return 1;
            }

            if (sortOrder == -1)
            {
                return -1;
            }

            throw CalculationHelper.ArgumentRuntimeError("関数 " + _identifier + " の「並べ替え順序」には 1(昇順) か -1(降順) を指定して下さい。");
        }

        public int? GetSortOrder(int index, CalculationContext context)
        {
            ByArraySetting setting = _byArraySetting[index];
            // Without a sort-order function this returns null instead of the stored SortOrder.
            if (setting.SortOrderFunc == null)
            {
                return null;
            }

            double sortOrder = setting.SortOrderFunc.Invoke(context).Number;
            return IntSortOrder(sortOrder);
        }

        public ICalculationValue[] GetByArray(int index, CalculationContext context)
        {
            // The key result is flattened one level with GetValues, so a scalar key becomes a
            // one-element array.
            return _byArraySetting[index].ByArrayFunc.Invoke(context).GetValues().ToArray();
        }

        public ICalculationValue[] Sort(ICalculationValue[] arr, CalculationValueSorterParam param)
        {
            if (!param.CheckValueCount(arr.Length))
            {
                throw CalculationHelper.ArgumentRuntimeError("関数 " + _identifier + " の「キー配列」の要素数が配列の要素数と一致しません。");
            }

            // Sorting an index array instead of the values lets the parameter compare positions
            // across all key arrays. For example, a single ascending key {30, 10, 20} orders the
            // indexes as {1, 2, 0}, and the values are then taken in that order.
            int[] index = Enumerable.Range(0, arr.Length).ToArray();
            Array.Sort(index, param);

            return index.Select(i => arr[i]).ToArray();
        }

        private class ByArraySetting
        {
            public bool IsSetSortOrder { get; set; } = false;

            public int SortOrder { get; set; } = 1;

            public CalculationHelper.CalculationFunc SortOrderFunc { get; set; }

            public CalculationHelper.CalculationFunc ByArrayFunc { get; set; }

            public Func<ICalculationValue, ICalculationValue, int> CompareFunc { get; set; }
        }
    }
}
