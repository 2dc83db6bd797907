/*
 * Lookup helpers for data types and date formats: a name lookup extension on DataType, and three
 * parallel switches that turn a DataFormat into an input mask, a .NET format string or an Excel
 * number format, each returning null for non-date formats.
 */
using CommonData;

namespace DataStructure
{
	public static class DataTypeExtensions
	{
		public static string GetName( this DataType dataType )
		{
			return NameAttribute.GetName( dataType );
		}
	}

	public static class DataFormatDefines
	{
		// DateTime
		public  const int DateTimeDateEndPosition = 10;
		private const string DateTimeSecFormat		= "yyyy/MM/dd HH:mm:ss";
		private const string DateTimeDefaultFormat	= "yyyy/MM/dd HH:mm:ss";

		public static string GetMask( DataFormat format )
		{
			switch( format )
			{
			case DataFormat.Date:		return "yyyy/mm/dd";
			case DataFormat.DateTime:	return "yyyy/mm/dd {time}";
			case DataFormat.DateTimeSec:return "yyyy/mm/dd {longtime}";
			default:					return null;
			}
		}

		/// <summary>
		/// In these .NET patterns MM is month and mm is minute, unlike the lowercase month in the
		/// mask and Excel tables.
		/// </summary>
		public static string GetFormatString( DataFormat format )
		{
			switch( format )
			{
			case DataFormat.Date:		return "yyyy/MM/dd";
			case DataFormat.DateTime:	return "yyyy/MM/dd HH:mm";
			case DataFormat.DateTimeSec:return "yyyy/MM/dd HH:mm:ss";
			default:					return null;
			}
		}

		public static string GetExcelFormat( DataFormat format )
		{
			switch( format )
			{
			case DataFormat.Date:		return "yyyy/mm/dd";
			case DataFormat.DateTime:	return "yyyy/mm/dd hh:mm";
			case DataFormat.DateTimeSec:return "yyyy/mm/dd hh:mm:ss";
			default:					return null;
			}
		}

		/// <summary>
		/// Falls back to the seconds default when the cell format is null or is not a date format,
		/// e.g. Date gives yyyy/MM/dd and None gives yyyy/MM/dd HH:mm:ss.
		/// </summary>
		public static string GetDateTimeFormatString( ICellValueFormat cellValueFormat )
		{
			if( cellValueFormat == null ) return DateTimeDefaultFormat;
			return GetFormatString( cellValueFormat.DataFormat ) ?? DateTimeDefaultFormat;
		}
	}
}
