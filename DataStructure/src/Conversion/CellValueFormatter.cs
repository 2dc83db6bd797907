/*
 * Turns cell values into display text. Arrays are split into their elements, and each element goes
 * through ToStringSingle, which dispatches on the runtime type to text, number, date or
 * linked-record formatting. For numbers and dates, the field also serves as the format source.
 */
using System;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Conversion
{
	public static class CellValueFormatter
	{
		/// <summary>指定された FieldVector のセルの値を文字列にして返します。</summary>
		public static string ToString(object value, IField field, bool onlyFirstElement = false, string multiValueDelimiter = null)
		{
			// Any Array counts as a multi-value cell; everything else, including null, goes to
			// ToStringSingle.
			var array = value as Array;
			if(array == null)
				return ToStringSingle(value, field);

			return ToStringMulti(array, field, onlyFirstElement, multiValueDelimiter);
		}

		//指定された FieldVector のセルの値を文字列にして返します。
		//フィールドが複数値のときは、結果の数は Length 以上です
		public static string[] ToStrings(object value, IField field)
		{
			// Null gives an empty array rather than one empty string; null elements inside an
			// array become empty strings, one per element.
			if(value == null)
				return ConstData.EmptyStrings;
			var array = value as Array;
			if(array == null)
				return new[] { ToStringSingle(value, field) };

			return array.OfType<object>().Select(item => ToStringSingle(item, field)).ToArray();
		}

		public static string ToStringText(string str, IField field)
		{
			if(field == null)
				return str;

			return field.GetDisplayShortText(str);
		}

		public static string ToStringShortText(string str, ICellValueFormat cellValueFormat, IDatabase db)
		{
			if(cellValueFormat == null)
				return str;

			// The display function is chosen by the format's DataFormat; db is used only when a
			// format is given.
			var func = db.GetDisplayShortTextFunc(cellValueFormat.DataFormat);
			if(func != null)
				return func(str);

			return str;
		}

		public static string ToStringDouble(double value, ICellValueFormat cellValueFormat)
		{
			// Only a CustomNumber format with a custom format object changes the output; in every
			// other case the default double ToString is used.
			if(cellValueFormat  != null
				&& cellValueFormat .DataFormat == DataFormat.CustomNumber && cellValueFormat .CustomNumberFormat != null)
				return cellValueFormat .CustomNumberFormat.GetFormattedString(value);

			return value.ToString();			//valueType が月換算、通貨の場合はそのままの値が渡されているはず。
		}

		public static string ToStringDateTime(DateTime dateTime, ICellValueFormat cellValueFormat)
		{
			var format = DataFormatDefines.GetDateTimeFormatString(cellValueFormat);
			return dateTime.ToString(format);
		}

		static string ToStringRecordId(RecordId recordId, IField field)
		{
			// Resolves the caption of the linked record through the field's link table.
			var linkedTable = field.GetDatabase().GetTable(field.LinkInfo.LinkTableId);
			return linkedTable.GetRecord(recordId).GetCaptionName();
		}

		// value は単体の値
		public static string ToStringSingle(object value, IField field)
		{
			if(value == null)
				return string.Empty;

			var valueType = value.GetType();
			if(valueType == typeof(string))
				return ToStringText((string)value, field);

			if(valueType == typeof(double))
				return ToStringDouble((double)value, field);

			if(valueType == typeof(DateTime))
				return ToStringDateTime((DateTime)value, field);

			if(value is RecordId recordId)
				return ToStringRecordId(recordId, field);

			// Types not handled above fall back to their own ToString.
			return value.ToString();
		}

		//Value は配列
		public static string ToStringMulti(Array arr, IField field, bool onlyFirstElement = false, string multiValueDelimiter = null)
		{
			if(arr == null)
				return string.Empty;

			var strList = new string[arr.Length];
			int count = 0;
			foreach(var elem in arr)
			{
				// Null elements are skipped and take no slot, so the joined text never shows empty
				// entries.
				if(elem == null)
					continue;

				// Truncation happens only once a second non-null element turns up. Example: {"a",
				// null, "b"} gives "a,..." with onlyFirstElement and "a, b" without it; {"a"}
				// gives "a" either way.
				if( onlyFirstElement && 0 < count )
					return $"{strList[0]},...";

				var str = ToStringSingle(elem, field);
				strList[count++] = str;
			}

			var list = strList.Take(count);
			// The default delimiter is a comma followed by a space.
			return string.Join(multiValueDelimiter ?? ", ", list);
		}
	}
}
