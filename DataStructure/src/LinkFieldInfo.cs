/*
 * A link description copied by value: the target table, two flags and two field ids. UseField
 * tells whether the field ids matter, and FieldExtensions.IsLinkInfoValid checks those ids only
 * when it returns true. Clone returns a boxed copy, and ToString lists only the members that are
 * set.
 */
using System;
using System.Text;

namespace DataStructure
{
    /// <summary>
    /// リンク情報。
    /// </summary>
    public struct LinkFieldInfo : ICloneable
    {
        /// <summary>
        /// リンクするテーブルIDを取得もしくは設定します。
        /// </summary>
        public TableId LinkTableId { get; set; }

        /// <summary>
        /// 自動リンク項目とするか否かを取得もしくは設定します。
        /// 特定の条件でリンクするときに有効にします。
        /// </summary>
        public bool IsAutoLink { get; set; }

        /// <summary>
        /// 自動入力項目とするか否かを取得もしくは設定します。
        /// 自動リンク成立時に、他フィールドを自動入力するときに有効にします。
        /// </summary>
        public bool IsAutoInput { get; set; }

        /// <summary>
        /// リンク先フィールドIDを取得もしくは設定します。
        /// 特定の条件でリンクするときに使用します。
        /// （新リンクの場合：テーブルリンクでは必須、自動リンクでは指定すれば優先。）
        /// </summary>
        public FieldId LinkFieldId { get; set; }

        /// <summary>
        /// 自動入力するフィールドのIDを取得もしくは設定します。（新リンクの場合：NEWのTABLELINK)
        /// </summary>
        public FieldId SourceFieldId { get; set; }

        /// <summary>
        /// リンク情報に意味があるか否かを返します。
        /// </summary>
        /// <returns>意味があれば true。意味がない場合は false。</returns>
        public bool UseField()
        {
            // When both flags are off, LinkFieldId and SourceFieldId are not used by the link.
            return ( IsAutoLink || IsAutoInput );
        }

        public object Clone()
        {
            // For a struct this returns a boxed copy of all members.
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            // Empty ids and false flags are left out. For example, an empty table id with auto
            // input and source field F.0.2 gives "{Empty, AutoInput, SourceFieldId=<F.0.2>}".
            var builder = new StringBuilder( "{" );

            if( this.LinkTableId.IsEmpty )
            {
                builder.Append( "Empty" );
            }
            else
            {
                builder.Append( $"LinkTableId={this.LinkTableId}" );
            }

            if( this.IsAutoLink ) builder.Append( ", AutoLink" );
            if( this.IsAutoInput ) builder.Append( ", AutoInput" );

            if( !this.LinkFieldId.IsEmpty ) builder.Append( $", LinkFieldId={this.LinkFieldId}" );
            if( !this.SourceFieldId.IsEmpty ) builder.Append( $", SourceFieldId={this.SourceFieldId}" );

            builder.Append( "}" );
            return builder.ToString();
        }

    }
}
