/*
 * Holds the direct field ids and child band ids of one band, copied into lists of their own when
 * the setting is built from an IBand.
 */
using System.Collections.Generic;

namespace DataStructure.Settings
{
    /// <summary>
    /// 1つのバンドに関する設定。
    /// </summary>
    public class BandSetting
    {
        /// <summary>
        /// 直下フィールド群を取得する。
        /// </summary>
        public List<FieldId> FieldIdList { get; private set; }

        /// <summary>
        /// 直下バンド群を取得する。
        /// </summary>
        public List<BandId> ChildBandIdList { get; private set; }

        public BandSetting()
        {
            this.FieldIdList = new List<FieldId>();
            this.ChildBandIdList = new List<BandId>();
        }

        public BandSetting(IBand band, bool hasChild = true) : this()
        {
            this.FieldIdList.AddRange(band.FieldIds);
            // When hasChild is false, the child list is left empty even if the band has children.
            if (hasChild)
            {
                this.ChildBandIdList.AddRange(band.ChildIds);
            }
        }
    }
}
