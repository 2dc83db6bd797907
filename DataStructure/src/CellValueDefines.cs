/*
 * Defines the auto-number marker for cells: a "*" string for short-text fields and one specific
 * NaN bit pattern for number fields. It also provides helpers to test for, parse and print that
 * marker, and to compare doubles. Because the marker is a NaN, the numeric checks compare raw bits
 * rather than using ==, which is false for any NaN.
 */
using System;

namespace DataStructure
{
	public static class CellValueDefines
	{
		/// <summary>
		/// Set from the const bits below; the const is a compile-time value, so declaring it later
		/// does not matter.
		/// </summary>
		private static readonly double AutoNumberValue = BitConverter.Int64BitsToDouble(AutoNumberBits);
		private const           string AutoNumberMark  = "*";
		private const           long   AutoNumberBits  = unchecked((long)0xfff8000000000001L);

		public static object GetAutoNumberValue(IField field)
		{
			if (field.IsMultiValue)
				return null;

			switch (field.DataType)
			{
				case DataType.ShortText:
					return AutoNumberMark;
				case DataType.Number:
					return AutoNumberValue;
				case DataType.LongText:
				case DataType.DateTime:
				case DataType.TableLink:
				case DataType.AutoLink:
				case DataType.Bool:
				case DataType.Calculation:
					return null;
			}

			// Reached only for a DataType value not named in the cases above.
			throw new ArgumentOutOfRangeException($"DataType");
		}

		public static bool IsAutoNumberValue(DataType dataType, object value)
		{
			switch (dataType)
			{
				case DataType.ShortText:
					return IsAutoNumberStringValue(value);
				case DataType.Number:
					return IsAutoNumberDoubleValue(value);
			}

			return false;
		}

		public static bool IsAutoNumberDoubleValue(object value)
		{
			if (!(value is double dv)) return false;
			return BitConverter.DoubleToInt64Bits(dv) == AutoNumberBits;
		}

		public static bool IsAutoNumberStringValue(object value)
		{
			return Equals(value, AutoNumberMark);
		}

		/// <summary>
		/// Any other NaN yields null, so it prints as no text.
		/// </summary>
		public static string ConvertNan(double d)
		{
			if (BitConverter.DoubleToInt64Bits(d) == AutoNumberBits)
				return AutoNumberMark;
			return null;
		}

		public static string ConvertDoubleNotFormatted(double d)
		{
	        if (double.IsNaN(d))
	        {
				return ConvertNan(d);
			}
	        else
	        {
				return d.ToString();
			}
		}

		public static bool ParseToDouble(
			string str,
			out double ret,
			ICellValueFormat cellValueFormat
		)
		{
			// The literal "*" means auto-number only when the format allows it; otherwise it goes
			// through normal parsing.
			if (str == "*" && cellValueFormat.IsAutoNumber)
			{
				ret = AutoNumberValue;
				return true;
			}

			if (Util.DataUtility.Convert(str, out var d, cellValueFormat))
			{
				ret = d;
				return true;
			}

			ret = 0;
			return false;
		}

		public static bool EqualsDoubleValue(double? a, double? b)
		{
			if (a == null || b == null)
				return a == null && b == null;

            // Two NaNs count as equal only when their bits are identical, so the auto-number NaN
            // differs from an ordinary NaN; Double.Equals alone would treat all NaNs as equal.
            if (double.IsNaN(a.Value) && double.IsNaN(b.Value))
            {
                unchecked
                {
                    var a64 = BitConverter.DoubleToInt64Bits(a.Value);
                    var b64 = BitConverter.DoubleToInt64Bits(b.Value);
                    return a64 == b64;
                }
            }

            return a.Value.Equals(b.Value);
		}
		
	}
}
