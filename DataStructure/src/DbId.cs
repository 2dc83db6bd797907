/*
 * Immutable wrapper around a long database id whose equality, hashing and text form depend only on
 * Value, with the default value serving as the empty id. The text form is the hex of Value with a
 * D prefix, and ParseHexString reads that hex back.
 */
using System;
using System.Diagnostics;

using DataStructure.Util;

namespace DataStructure
{
	[DebuggerDisplay( "DbId: {Text}" )]
	public struct DbId : IEquatable<DbId>, IImmutable
	{
		public static readonly DbId Empty = default( DbId );

		public long		Value		{ get; }

		private const char TextPrefix =	'D';

		/// <summary>
		/// For example, Value 255 gives Text D.ff and ToString &lt;D.ff&gt;.
		/// </summary>
		internal string Text			=> String.Format( "{0}.{1}", TextPrefix, GetHexString() );

		internal DbId( long id )
			: this()
		{
			Value	= id;
		}

		#region ショートカットプロパティ

		public bool		IsEmpty				=> ( Value == 0 );

		#endregion

		public static DbId Get( long id )
		{
			return new DbId( id );
		}

		#region 等価演算子

		public static bool operator == ( DbId a, DbId b )
		{
			return ( a.Value == b.Value );
		}

		public static bool operator != ( DbId a, DbId b )
		{
			return ( a.Value != b.Value );
		}

		#endregion

		#region IEquatable<DbId> メンバ

		public bool Equals( DbId other )
		{
			return ( Value == other.Value );
		}

		#endregion

		#region Object オーバーライド

		public override bool Equals( object	obj )
		{
			if( obj == null )
				return false;

			if( obj.GetType() != GetType() )
				return false;

			return this.Equals( ( DbId )obj );
		}

		public override int GetHashCode()
		{
			return ( int )Value;
		}

		public override string ToString()
		{
			return ( "<" + this.Text + ">" );
		}

		#endregion

		#region 文字列変換

		private const string CannotAccessMsg = "アクセス不可。DbId をシリアライズしようとした疑いあり。";

		public string GetHexString()
		{
			return Value.ToString( "x" );
		}

		public static DbId ParseHexString( string str )
		{
			try {
				// A negative Value prints as 16 hex digits, which base-16 ToInt64 reads back as
				// the same negative number; malformed text yields Empty instead of an exception.
				return new DbId( Convert.ToInt64( str, 16 ) );
			}
			catch( Exception ) {
				return DbId.Empty;
			}
		}

		#endregion

		/// <summary>
		/// Both accessors throw, so any serializer that reads or writes every public property fails
		/// here.
		/// </summary>
		public bool CannotAccess
		{
			get { throw new InvalidOperationException( CannotAccessMsg ); }
			set { throw new InvalidOperationException( CannotAccessMsg ); }
		}
	}
}
