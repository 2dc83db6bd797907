/*
 * Maps DataType values to the facts the rest of the library needs: the CLR type of a stored value,
 * which DataFormat and initial ValueKind choices a type allows, and whether it supports automatic
 * input, numbering, indexing or links. The lookups are switches that throw for values they do not
 * list, except SupportsAutoNumber and IsLink, which only compare and so return false. The returned
 * lists are shared static read-only collections, so callers cannot change them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataStructure
{
	public class DataTypeConverter
	{
		public static Type Convert( DataType actualDataType )
		{
			// Both link kinds store a RecordId; Calculation throws InvalidOperationException,
			// unlike the ArgumentOutOfRangeException for unlisted values.
			switch( actualDataType ) {
			case DataType.ShortText :		return typeof( string );
			case DataType.LongText :		return typeof( string );
			case DataType.Number :			return typeof( double );
			case DataType.DateTime :		return typeof( DateTime );
			case DataType.TableLink :
			case DataType.AutoLink :		return typeof( RecordId );
			case DataType.Bool :			return typeof( bool );
			case DataType.Calculation :		throw new InvalidOperationException( "Calculation に対する型変換。" );
			default :						throw new ArgumentOutOfRangeException( "actualDataType" );
			}
		}
	}

	public static class DataTypeDefines
	{
		/// <summary>
		/// Holds every DataFormat value, read from the enum when the type loads, and is handed out
		/// only for Calculation.
		/// </summary>
		private static readonly ReadOnlyCollection<DataFormat> AllFormats        = Array.AsReadOnly( ( DataFormat[] )Enum.GetValues( typeof( DataFormat ) ) );
		private static readonly ReadOnlyCollection<DataFormat> NoneFormats       = Array.AsReadOnly( new []{ DataFormat.None } );
		private static readonly ReadOnlyCollection<DataFormat> ShortTextFormats  = Array.AsReadOnly( new []{ DataFormat.None, DataFormat.Hankaku, DataFormat.Zenkaku, DataFormat.ZipCode, DataFormat.Tel } );
		private static readonly ReadOnlyCollection<DataFormat> NumberFormats     = Array.AsReadOnly( new []{ DataFormat.None, DataFormat.CustomNumber } );
		/// <summary>
		/// DateTime's list has no None entry, unlike the other lists.
		/// </summary>
		private static readonly ReadOnlyCollection<DataFormat> DateTimeFormats   = Array.AsReadOnly( new []{ DataFormat.Date, DataFormat.DateTime, DataFormat.DateTimeSec } );

		/// <summary>
		/// Bool throws here instead of returning a list; ReadOnlyCollection throws
		/// NotSupportedException if a caller tries to add or remove through the returned IList.
		/// </summary>
		public static IList<DataFormat> GetSupportFormats( DataType dataType )
		{
			switch( dataType ) {
			case DataType.ShortText :		return ShortTextFormats;
			case DataType.Number :			return NumberFormats;
			case DataType.DateTime :		return DateTimeFormats;
			case DataType.LongText :
			case DataType.TableLink :
			case DataType.AutoLink :		return NoneFormats;
			case DataType.Bool :			throw new InvalidOperationException( "GetSupportFormats() で Bool を指定。" );
			case DataType.Calculation :		return AllFormats;
			default :						throw new ArgumentOutOfRangeException( "dataType" );
			}
		}

		private static readonly IList<ValueKind> NoneInitialKinds     = Array.AsReadOnly( new []{ ValueKind.None } );
		private static readonly IList<ValueKind> DateTimeInitialKinds = Array.AsReadOnly( new []{ ValueKind.None, ValueKind.Today, ValueKind.Now } );

		/// <summary>
		/// Lists seven types in a fixed order; Bool is not among them.
		/// </summary>
		public static readonly ReadOnlyCollection<DataType> UesrDataTypes = Array.AsReadOnly( new []{
			DataType.ShortText,
			DataType.LongText,
			DataType.Number,
			DataType.DateTime,
			DataType.TableLink,
			DataType.AutoLink,
			DataType.Calculation,
		} );

		/// <summary>
		/// Only DateTime offers Today and Now as initial kinds; Bool throws, as it does in
		/// GetSupportFormats.
		/// </summary>
		public static IList<ValueKind> GetSupportInitialKinds( DataType dataType )
		{
			switch( dataType ) {
			case DataType.DateTime :		return DateTimeInitialKinds;
			case DataType.ShortText :
			case DataType.LongText :
			case DataType.Number :
			case DataType.TableLink :
			case DataType.AutoLink :
			case DataType.Calculation :		return NoneInitialKinds;
			case DataType.Bool :			throw new InvalidOperationException( "GetSupportInitialKinds() で Bool を指定。" );
			default :						throw new ArgumentOutOfRangeException( "dataType" );
			}
		}

		public static bool SupportsCalculationAutoInput( DataType dataType )
		{
			switch( dataType ) {
			case DataType.ShortText :
			case DataType.Number :
			case DataType.DateTime :		return true;

			case DataType.LongText :
			case DataType.TableLink :
			case DataType.AutoLink :
			case DataType.Bool :
			case DataType.Calculation :		return false;

			// Unlike SupportsAutoNumber, an unlisted value throws here instead of yielding false.
			default :						throw new ArgumentOutOfRangeException( "dataType", dataType, null );
			}
		}

		public static bool SupportsAutoNumber( DataType dataType )
		{
			return ( dataType == DataType.ShortText ||
					 dataType == DataType.Number );
		}

		public static bool CanMakeIndex( this DataType dataType )
		{
			// Defers to RecordIndexManager.CanMakeIndex; this extension only makes it callable on
			// a DataType.
			return DataStructure.Impl.RecordIndexManager.CanMakeIndex( dataType );
		}

		public static bool IsLink( this DataType dataType )
		{
			return ( dataType == DataType.TableLink ||
					 dataType == DataType.AutoLink );
		}
	}
}
