/*
 * Orders calculation values of one value type for sorting functions. CalculationValueComparer
 * applies an ascending or descending direction on top of a per-type comparison chosen by
 * CalculationValueCompareFunc, which CalculationValueSorter also uses.
 */
using System;
using System.Collections.Generic;
using DataStructure.Sorting.Internal;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算値を比較する計算値専用比較子。
    /// </summary>
    public class CalculationValueComparer : IComparer<ICalculationValue>
    {
        private readonly Func<ICalculationValue, ICalculationValue, int> _compareFunc;
        private readonly string _identifier;

        /// <summary>
        /// 1 means ascending and -1 means descending; the raw comparison is multiplied by it.
        /// </summary>
        private int _sortOrder = 1;

        public CalculationValueComparer(CalcValueType calcType, string identifier)
        {
            _compareFunc = CalculationValueCompareFunc.Get(calcType);
            _identifier = identifier;
        }

        /// <summary>
        /// 並べ替え順序の設定。
        /// </summary>
        public void SetSortOrder(double sortOrder)
        {
            // After rounding, only exactly 1 or -1 is accepted; anything else is an argument error
            // that names the function identifier.
            sortOrder = sortOrder.RoundToCompare();
            if (sortOrder == 1)
            {
                _sortOrder = 1;
                return;
            }

            if (sortOrder == -1)
            {
                _sortOrder = -1;
                return;
            }

            throw CalculationHelper.ArgumentRuntimeError("関数 " + _identifier + " の「並べ替え順序」には 1(昇順) か -1(降順) を指定して下さい。");
        }

        public int Compare(ICalculationValue value1, ICalculationValue value2)
        {
            // Null and empty values sort last in both directions, because this check comes before
            // the direction is applied. Ascending {3, empty, 1} gives {1, 3, empty}, and
            // descending gives {3, 1, empty}.
            if (value1 == null || value1.IsEmpty)
            {
                return (value2 == null || value2.IsEmpty) ? 0 : 1;
            }

            if (value2 == null || value2.IsEmpty)
            {
                return -1;
            }

            return _compareFunc.Invoke(value1, value2) * _sortOrder;
        }
    }

    internal static class CalculationValueCompareFunc
    {
        public static Func<ICalculationValue, ICalculationValue, int> Get(CalcValueType calcType)
        {
            switch (calcType)
            {
                // Bool and record values compare through their Number view (0 or 1, and the id
                // value). Text uses the string-cell element comparison, and any other type throws.
                case CalcValueType.Number:
                case CalcValueType.Bool:
                case CalcValueType.Record:
                    return NumberCompare;
                case CalcValueType.Text:
                    return TextCompare;
            }

            throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null);
        }

        private static int NumberCompare(ICalculationValue x, ICalculationValue y)
        {
            if (x.Number < y.Number)
            {
                return -1;
            }

            if (x.Number > y.Number)
            {
                return 1;
            }

            return 0;
        }

        private static int TextCompare(ICalculationValue x, ICalculationValue y)
        {
            return StringCellArray.ElementCompare(x.Text, y.Text);
        }
    }
}
