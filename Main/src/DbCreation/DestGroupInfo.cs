/*
 * Pairs a destination-group item with its display label. It reports whether the group name marks a
 * shop or is set at all.
 */
using Main.Cti;
using UtilitiesLib.Basic;

namespace Main.DbCreation {
    public class DestGroupInfo {
        public string DisplayName { get; set; }
        public DestGroupItem Item { get; set; }
        
        public bool IsShopName() => Item.GroupName?.Contains("店") ?? false;

        public bool IsValidSetting() {
            return !string.IsNullOrEmpty(Item.GroupName);
        }
        public DestGroupItem Copy() => Item.SerializingClone();
    }
}
