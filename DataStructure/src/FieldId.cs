/*
 * A 32-bit field identifier that packs a band index into the upper 16 bits and a field index into
 * the lower 16 bits. The text form F.<band>.<field> is produced by Text, and Parse reads it back
 * by masking each part to 16 bits. Equality and the hash code depend only on Value, and a Value of
 * zero is Empty, which is also the struct's default. The DEBUG-only methods have empty bodies
 * here. CannotAccess throws on any access.
 */
using System;
using UtilitiesLib.Basic;
using DataStructure.Util;
using System.Diagnostics;


namespace DataStructure
{
    /// <summary>
    /// フィールドIDを保持する構造体です。
    /// 上位16bitにバンドのオフセットのインデックスを、下位16bitにフィールドインデックスを格納しています。
    /// </summary>
    public struct FieldId : IEquatable<FieldId>, IImmutable
    {
        /// <summary>
        /// テキスト化するときのプレフィックス文字。
        /// </summary>
        private const char TextPrefix = 'F';

        /// <summary>
        /// フィールドID用の正規表現オブジェクト
        /// </summary>
        private readonly static System.Text.RegularExpressions.Regex IdRegex
            = new System.Text.RegularExpressions.Regex(
                $@"{TextPrefix}\.(?<band>\d+)\.(?<field>\d+)",
                System.Text.RegularExpressions.RegexOptions.Compiled );

        /// <summary>
        /// フィールドIDを値として扱う時の基本の表現形式を取得します。
        /// </summary>
        public int Value { get; }

        /// <summary>
        /// バンドのオフセットのインデックスを取得します。
        /// </summary>
        /// <remarks>NOTE: 複数テーブルで同一バンドを持つ場合、オフセットが同じになります（区別が必要な場合はバンドIDを利用してください）。</remarks>  
        public int BandIndex
        {
            // Example: for Value 0x00030005, BandIndex is 3 and FieldIndex is 5, so Text is
            // "F.3.5" and ToString gives "<F.3.5>".
            get { return ( Value >> 16 ) & 0xFFFF; }
        }

        /// <summary>
        /// フィールドインデックスを取得します。
        /// </summary>
        /// <remarks>NOTE: 複数テーブルで同一フィールドのインデックスを持つ場合、オフセットが同じになります（区別が必要な場合はフィールドIDを利用してください）。</remarks>  
        public int FieldIndex
        {
            get { return ( Value & 0xFFFF ); }
        }

        /// <summary>
        /// フィールドID（文字列表現）を取得します。
        /// </summary>
        /// <remarks>
        /// テキストファイルにフィールドIDを保存するとき等に使います。
        /// </remarks>
        internal string Text
        {
            get { return $"{TextPrefix}.{BandIndex}.{FieldIndex}"; }
        }

        /// <summary>
        /// 引数の条件でフィールドIDを生成します。
        /// </summary>
        /// <param name="bandId">バンドID。</param>
        /// <param name="fieldIndex">フィールドのインデックス。</param>
        internal FieldId( BandId bandId, int fieldIndex )
            : this()
        {
            int bandIndex = bandId.Value;

            // Neither part is masked here, so both must fit in 16 bits for BandIndex and
            // FieldIndex to read them back unchanged.
            this.Value = ( bandIndex << 16 ) | fieldIndex;
        }

        internal FieldId( int value )
            : this()
        {
            this.Value = value;
        }

        internal static FieldId Get( ITable table, int value )
        {
            // Zero maps to the shared Empty value; the table is not used.
            if( value == 0 ) return Empty;

            return new FieldId( value );
        }

        internal static FieldId Parse( string text, ITable table )
        {
            if( String.IsNullOrEmpty( text ) )
            {
                return Empty;
            }

            // The pattern is not anchored, so a match anywhere in the text is accepted, e.g. in "x
            // F.1.2 y". Text with no match gives Empty.
            var match = IdRegex.Match( text );
            if( !match.Success )
            {
                return Empty;
            }

            int bandIndex = StringUtility.GetInt( match.Groups["band"].Value, false );
            int fieldIndex = StringUtility.GetInt( match.Groups["field"].Value, false );
            // Each part is cut to 16 bits before packing. For example, "F.2.7" gives (2 << 16) | 7
            // = 131079, while "F.0.0" gives 0 and therefore Empty.
            int value = ( ( bandIndex & 0xFFFF ) << 16 ) | ( fieldIndex & 0xFFFF );

            return Get( table, value );
        }

        #region [Conditional] ビルドシンボルによる処理。 

        [Conditional( "DEBUG" )]
        internal void SetTable( ITable table )
        {            
        }

        [Conditional( "DEBUG" )]
        internal void SetTable( BandId bandId )
        {
        }

        [Conditional( "DEBUG" )]
        internal void SetTable( FieldId id )
        {
        }

        /// <summary>
        /// テーブルがデバッグ情報として持つフィールドIDと一致するかを検証します。
        /// </summary>
        /// <param name="table">検証するフィールドIDを持つテーブルオブジェクト。</param>
        [Conditional( "DEBUG" )]
        internal void VerifyTable( ITable table )
        {
        }

        [Conditional( "DEBUG" )]
        static void VerifyTable( FieldId a, FieldId b )
        {
        }

        #endregion //[Conditional] ビルドシンボルによる処理。

        #region IEquatable<FieldId> 実装。

        public bool IsEmpty => ( Value == 0 );

        /// <summary>
        /// Never assigned, so it holds the default Value of 0, which IsEmpty reports as empty.
        /// </summary>
        public static readonly FieldId Empty;

        public static readonly FieldId[] EmptyArray = new FieldId[0];

        /// <summary>
        /// Null 許容フィールドIDからフィールドIDを返します。
        /// </summary>
        /// <param name="nullableId">Null 許容フィールドID。</param>
        /// <returns>フィールドID。</returns>
        public static FieldId GetId( FieldId? nullableId )
        {
            // A null nullable id maps to Empty, so callers always get a FieldId.
            if( !nullableId.HasValue )
            {
                return Empty;
            }
            return nullableId.Value;
        }

        public static bool operator ==( FieldId a, FieldId b )
        {
            return a.Value == b.Value;
        }

        public static bool operator !=( FieldId a, FieldId b )
        {
            return !( a == b );
        }

        public bool Equals( FieldId other )
        {
            return this.Value == other.Value;
        }

        public override bool Equals( object obj )
        {
            if( obj == null ) return false;
            // Exact type check: only a boxed FieldId can be equal. Other objects, even with the
            // same number, are not.
            if( obj.GetType() != GetType() ) return false;
            return Equals( (FieldId) obj );
        }

        public override int GetHashCode()
        {
            // The packed value itself serves as the hash, which matches equality based on Value.
            return this.Value;
        }

        #endregion //IEquatable<FieldId> 実装。

        public override string ToString()
        {
            return "<" + Text + ">";
        }

        /// <summary>
        /// Any get or set throws InvalidOperationException with the message below, so a serializer
        /// that reads or writes public properties stops at this member.
        /// </summary>
        public bool CannotAccess
        {
            get { throw new InvalidOperationException( CannotAccessMsg ); }
            set { throw new InvalidOperationException( CannotAccessMsg ); }
        }

        private const string CannotAccessMsg = "アクセス不可。FieldId をシリアライズしようとした疑いあり。";
    }
}
