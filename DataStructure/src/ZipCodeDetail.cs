/*
 * Settings for a zip code field: the id of the address field tied to it and the IsKenOmission
 * search flag, with a null-tolerant check for whether an address field is set and a
 * member-by-member copy.
 */
using System;

namespace DataStructure {
    /// <summary>
    /// 郵便番号フィールドの詳細データを定義します.
    /// </summary>
    public class ZipCodeDetail : ICloneable {

        // -------------
        // フィールドID.
        // -------------

        /// <summary>
        /// 対応している住所フィールドID.
        /// </summary>
        private FieldId _addressFieldId;

        // -----------
        // 住所情報.
        // -----------
        /// <summary>
        /// 住所フィールドを指定します.
        /// </summary>
        public FieldId AddressFieldId {
            get { return this._addressFieldId; }
            set { this._addressFieldId = value; }
        }

        /// <summary>
        /// 袖ヶ浦市を「袖ケ浦市」などで検索できるかどうか.
        /// </summary>
        public bool IsKenOmission { get; set; }

        /// <summary>
        /// 住所対応であることを確認します.
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public static bool HasAddress(ZipCodeDetail detail) {
            // A null detail counts as having no address, so callers need no null check of their
            // own.
            if (detail == null) {
                return false;
            }
            return detail.AddressFieldId.IsEmpty == false;
        }

        public object Clone() {
            // MemberwiseClone copies both members into a new object; nothing they reference is
            // duplicated.
            return this.MemberwiseClone();
        }
    }
}
