/*
 * Builds a converter delegate that turns one field's cell value into another field's cell type.
 * Create first picks a single-element converter from the destination and source cell types, then
 * CreateMultiValueFunc wraps it for each combination of single and multi-value fields. A null
 * converter means the value needs no change, while AlwaysNullFunc means the value cannot be
 * carried over and is dropped.
 */
using DataStructure.Util;
using System;

namespace DataStructure.Conversion
{
	/// <summary>
	/// Field に対して、Conversion classをつくる。
	/// </summary>
	public class FieldValueConverter
	{
		/// <summary>
		/// A shared instance, so callers such as ConverterCollection can detect dropped values by
		/// comparing against it.
		/// </summary>
		internal static readonly ConverterFunc AlwaysNullFunc = val => null;

		public static ConverterFunc Create(IField fieldSrc, IField fieldDest)
		{
			// A calculated field on either side always drops the value.
			if(fieldSrc.IsCalculated() || fieldDest.IsCalculated())
				return AlwaysNullFunc;

			var singleFunc = CreateSingleValueFunc(fieldSrc, fieldDest);
			return CreateMultiValueFunc(fieldSrc, fieldDest, singleFunc);
		}

		private static ConverterFunc CreateMultiValueFunc(IField fieldSrc, IField fieldDest, ConverterFunc singleFunc)
		{
			var srcElementType = fieldSrc.GetRealCellType();
			var destElementType = fieldDest.GetCellType();

			var srcIsMulti = fieldSrc.IsMultiValue;
			var destIsMulti = fieldDest.IsMultiValue;

			// Dest	が	Multi
			if(destIsMulti)
			{
				// Src	は Multi
				if(srcIsMulti)
				{
					// No element conversion is needed, so the whole array is kept as it is by
					// returning no converter.
					if(singleFunc == null)
						return null;

					return val => {
						if(val == null)
							return null;
						var arr = val as Array;

						var length = arr.Length;
						// The new array is typed with the destination element type. Example: a
						// multi-value number cell {1.5, 2} going to a multi-value text field
						// becomes a string array, with each number formatted by the source field.
						var destMulti = Array.CreateInstance(destElementType, length);
						for(int i = 0 ; i < length ; ++i)
						{
							var elm = arr.GetValue(i);
							// Each element goes through singleFunc; an element that cannot be
							// converted is stored as null, or makes the whole value null when the
							// destination array holds a value type.
							elm = singleFunc(elm);
							if(elm == null && destElementType.IsValueType)
								return null;
							destMulti.SetValue(elm, i);
						}

						return destMulti;
					};
				}
				else // Src	は Single
				{
					return val => {
						if(val == null)
							return null;

						// A single value becomes a one-element array; a value that converts to
						// null still gives an array of length 1, or null when the array holds a
						// value type.
						var destMulti = Array.CreateInstance(destElementType, 1);
						if(singleFunc != null)
							val = singleFunc(val);
						if(val == null && destElementType.IsValueType)
							return null;

						destMulti.SetValue(val, 0);
						return destMulti;
					};
				}
			}
			//Destは Single

			// Srcは Multi
			if(srcIsMulti)
			{
				// Multi to single keeps only the first element, converted. Example: {"x", "y"}
				// going to a text field gives "x"; an empty array gives null.
				return val => {
					if(val == null)
						return null;

					var arr = val as Array;
					if(arr.Length == 0)
						return null;

					var elm = arr.GetValue(0);
					if(singleFunc != null)
						elm = singleFunc(elm);

					return elm;
				};
			}

			// Srcは Single
			return singleFunc;
		}

		private static ConverterFunc CreateSingleValueFunc(IField fieldSrc, IField fieldDest)
		{
			var destElementType = fieldDest.GetCellType();
			var srcElementType = fieldSrc.GetCellType();

			var param = new Param(fieldSrc, fieldDest);

			// Dispatches on the destination type; a destination type other than these four throws
			// NotSupportedException, so Create throws too.
			if(destElementType == typeof(string))
			{
				return ToStringFunc(srcElementType, param, fieldSrc);
			}

			if(destElementType == typeof(double))
			{
				return ToDoubleFunc(srcElementType, param, fieldSrc);
			}

			if(destElementType == typeof(DateTime))
			{
				return ToDateTimeFunc(srcElementType, param);
			}

			if(destElementType == typeof(RecordId))
			{
				return ToRecordIdFunc(srcElementType, param);
			}

			throw new NotSupportedException();
		}

		private static ConverterFunc ToStringFunc(Type srcType, Param param, IField fieldSrc)
		{
			// Same type: no converter is needed.
			if(srcType == typeof(string))
				return null;

			if(srcType == typeof(double))
				return val => {
					if(val == null)
						return null;
					var dbl = (double)val;
					// Numbers and dates become text formatted through CellValueFormatter with the
					// source field's settings.
					return CellValueFormatter.ToStringDouble(dbl, fieldSrc);
				};

			if(srcType == typeof(DateTime))
				return val => {
					if(val == null)
						return null;
					var dt = (DateTime)val;
					return CellValueFormatter.ToStringDateTime(dt, fieldSrc);
				};

			// A linked record id has no text conversion here, so the value is dropped.
			if(srcType == typeof(RecordId))
				return AlwaysNullFunc;

			throw new NotSupportedException();
		}

		private static ConverterFunc ToDoubleFunc(Type srcType, Param param, IField fieldSrc)
		{
			if(srcType == typeof(string))
				return val => {
					if(val == null)
						return null;
					// Text is parsed with the source field's rules through DataUtility.Convert;
					// text that fails to parse becomes null.
					return DataUtility.Convert(val as string, out var dbl, fieldSrc) ? (object)dbl : null;
				};

			if(srcType == typeof(double))
				return null;

			if(srcType == typeof(DateTime))
				return AlwaysNullFunc;

			if(srcType == typeof(RecordId))
				return AlwaysNullFunc;

			throw new NotSupportedException();
		}

		private static ConverterFunc ToDateTimeFunc(Type srcType, Param param)
		{
			if(srcType == typeof(string))
				return val => {
					if(val == null)
						return null;
					// DateTime.TryParse uses the current culture; text that fails to parse becomes
					// null.
					return DateTime.TryParse(val as string, out var dt) ? (object)dt : null;
				};

			if(srcType == typeof(double))
				return AlwaysNullFunc;

			if(srcType == typeof(DateTime))
				return null;

			if(srcType == typeof(RecordId))
				return AlwaysNullFunc;

			throw new NotSupportedException();
		}

		private static ConverterFunc ToRecordIdFunc(Type srcType, Param param)
		{
			if(srcType == typeof(RecordId))
			{
				var fieldSrc = param.SrcField;
				var fieldDest = param.DestField;

				// A record id survives only when both fields have the same data type and link to
				// the same table, and it then passes through unchanged; any other source type
				// drops the value.
				if(fieldSrc.DataType != fieldDest.DataType)
					return AlwaysNullFunc;
				if(fieldSrc.LinkInfo.LinkTableId != fieldDest.LinkInfo.LinkTableId)
					return AlwaysNullFunc;

				return null;
			}

			return AlwaysNullFunc;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private static void VerifyType(Type actualType, Type expectedType, string msg)
		{
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private static void VerifyValue(object value, Type expectedType, string msg)
		{
			if(value == null)
				return;
			VerifyType(value.GetType(), expectedType, msg);
		}

		private class Param
		{
			public IField SrcField { get; private set; }
			public IField DestField { get; private set; }

			public Param(IField srcField, IField destField)
			{
				SrcField = srcField;
				DestField = destField;
			}
		}
	}
}
