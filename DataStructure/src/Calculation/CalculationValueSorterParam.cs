/*
 * Orders row indexes for a multi-key sort, acting as the IComparer<int>. Each ByArrayData entry
 * holds one key's value per row, a compare function and a sort order. SetByArray and SetSortOrder
 * fill the entry for a key index from the sorter, and ByArray must be set on every entry before
 * CheckValueCount or Compare runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Calculation
{
	/// <summary>
	/// CalculationValueSorterの処理で使うパラメーター
	/// </summary>
	public class CalculationValueSorterParam : IComparer<int>
	{
		private readonly CalculationValueSorter _sorter;
		private readonly ByArrayData[] _byArrayData;
		public CalculationValueSorterParam(CalculationValueSorter sorter, ByArrayData[] byArrayData)
		{
			_sorter = sorter;
			_byArrayData = byArrayData;
		}

		public void SetSortOrder(int index, CalculationContext context)
		{
			int? sortOrder = _sorter.GetSortOrder(index, context);
			// A null order from the sorter leaves the entry's current SortOrder as it is.
			if (sortOrder != null)
			{
				_byArrayData[index].SortOrder = sortOrder.Value;
			}
		}

		public void SetByArray(int index, CalculationContext context)
		{
			ICalculationValue[] byArray = _sorter.GetByArray(index, context);
			_byArrayData[index].ByArray = byArray;
		}

		/// <summary>ByArrayがnullの状態で他メソッドを呼んでも挙動が不定なのでケアする事</summary>
		public bool CheckValueCount(int count)
		{
			return _byArrayData.All(data => data.ByArray.Length == count);
		}

		public int Compare(int index1, int index2)
		{
			foreach (ByArrayData byArray in _byArrayData)
			{
				ICalculationValue value1 = byArray.ByArray[index1];
				ICalculationValue value2 = byArray.ByArray[index2];
				// Empty values go after non-empty ones whatever SortOrder is, because the
				// multiplier only touches CompareFunc results; two empties fall through to the
				// next key.
				if (value1.IsEmpty)
				{
					if (value2.IsEmpty == false)
					{
						return 1;
					}
				}
				else
				{
					if (value2.IsEmpty)
					{
						return -1;
					}
					int compare = byArray.CompareFunc(value1, value2);
					if (compare != 0)
					{
						return compare * byArray.SortOrder;
					}
				}
			}
			// When every key ties, the lower index comes first, so input order is kept; e.g. 3 vs
			// 7 gives -4.
			return index1 - index2;
		}

		/// <summary>1回の大小比較（CompareTo）に使う情報</summary>
		public class ByArrayData
		{
			public int SortOrder { get; set; }
			public ICalculationValue[] ByArray { get; set; }
			public Func<ICalculationValue, ICalculationValue, int> CompareFunc { get; set; }
		}
	}
}
