/*
 * Represents an address as a Ken part and a Detail part, where the Detail may carry sub-items
 * after a '.', separated by ','. Create splits such a string into its parts. GetDetailFull and
 * ToString join the parts back into one string.
 */
using System;
using System.Linq;

namespace InfoBase
{
    /// <summary>
    /// ZipCode とは関係のない、住所を表すクラスです。
    /// </summary>
    public class ZipAddress
    {
        /// <summary>
        /// A single shared instance with settable properties, so a change to it is seen by every
        /// user. Its DetailSub is null.
        /// </summary>
        public static readonly ZipAddress Empty = new ZipAddress
        {
            Ken = "",
            Detail = "",
        };

        /// <summary>
        /// 都道府県。
        /// </summary>
        public string Ken { get; set; }

        /// <summary>
        /// 市区町村以下。
        /// 
        /// Detail後ろにサブ情報がつく可能性があります。その場合、
        /// Detail + DetailSub で元の文字列が再現できます。
        /// </summary>
        public string Detail { get; set; }

        /// <summary>
        /// Detail後ろにつく、サブ情報。
        /// 
        /// サブ情報がつく条件は、「丁目なし地域で番地を複数に分けて記述する」場合で、
        /// たとえば新潟県村上市三之町2,3に含まれる場合(2014-07-04時点)は、
        /// ken:新潟県 + detail:村上市三之町 + detailSub_0:2 + detailSub_1:3
        /// というデータ構成になります。
        /// </summary>
        public string[] DetailSub { get; set; }

        /// <summary>
        /// Detailのサブ情報がDetailにつくのではなく、
        /// 別データかどうか。
        /// </summary>
        public bool HasMultiDetailSub
        {
            get { return this.DetailSub != null && 1 < this.DetailSub.Length; }
        }

        public string GetDetailFull()
        {
            // When DetailSub is null, the null suffix adds nothing. Otherwise, Detail "abc" with
            // DetailSub {"2","3"} gives "abc.2,3", the same form Create parses.
            return this.Detail + (this.DetailSub == null ? null : ("." + string.Join(string.Format("{0}", ','), this.DetailSub)));
        }

        /// <summary>
        /// InfoBaseの住所情報から生成します。
        /// </summary>
        /// <param name="ken"></param>
        /// <param name="detail"></param>
        /// <returns></returns>
        public static ZipAddress Create(string ken, string detail = "")
        {
            var address = new ZipAddress
            {
                Ken = ken,
                Detail = detail,
            };

            // Only the first two '.'-separated parts are used. "abc.2,3" gives Detail "abc" and
            // DetailSub {"2","3"}. "abc.2" gives a one-element DetailSub, for which
            // HasMultiDetailSub is false. detail must not be null.
            var array = detail.Split(new[] { '.' });
            if (array.Length < 2)
            {
                return address;
            }

            address.Detail = array[0];
            address.DetailSub = array[1].Split(new[] { ',' });
            return address;
        }

        /// <summary>
        /// 住所を取得します。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.Ken + this.GetDetailFull();
        }
    }
}
