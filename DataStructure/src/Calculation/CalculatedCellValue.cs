/*
 * Pairs a calculation result value with validity and error flags. GetInvalid gives an invalid
 * status with a null value, and the flags can only be set from inside this assembly.
 */
using DataStructure.Util;

namespace DataStructure.Calculation
{
	public class CalculatedCellValue : INullDuplicable
	{
		public CalculatedValueStatus Status { get; }
		public object Value { get; }

		public static CalculatedCellValue GetInvalid()
		{
			return new CalculatedCellValue(CalculationStatusManager.GetInvalidStatus(), null);
		}

		public CalculatedCellValue(CalculatedValueStatus status, object value)
		{
			Status = status;
			Value = value;
		}

		public override string ToString()
		{
			// A null Value formats as an empty string.
			return $"{Value}";
		}
	}

	public class CalculatedValueStatus
	{
		public bool IsValid { get; internal set; }
		public bool IsError { get; internal set; }
	}
}
