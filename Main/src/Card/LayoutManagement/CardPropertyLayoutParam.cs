/*
 * Bundles one card layout's header, root record property, layout content and behavior setting,
 * plus a version-upgrade flag. Compare treats two bundles as equal only when each part matches.
 * The header, the content and the behavior setting contents are compared by serialized JSON, and
 * the root record property by its own Compare. The upgrade flag plays no part in the comparison.
 */
using System.Windows;
using UtilitiesLib.Basic;

namespace Main.Card.LayoutManagement
{
    public class CardPropertyLayoutParam
    {
        internal CardLayoutHeader Header { get; set; }
        internal bool LayoutVersionUpgraded { get; set; }
        internal Item.CardRootRecordProperty RootRecordLayoutProperty { get; set; }
        internal ICardLayoutContent LayoutContent { get; set; }
        internal CardBehaviorSetting BehaviorSetting { get; set; }

        public static bool Compare(CardPropertyLayoutParam a, CardPropertyLayoutParam b)
        {
            if(!JsonUtility.SerializingCompare(a.Header, b.Header)) return false;
            if (!Item.CardRootRecordProperty.Compare(a.RootRecordLayoutProperty, b.RootRecordLayoutProperty)) return false;
            if(!JsonUtility.SerializingCompare(a.LayoutContent, b.LayoutContent)) return false;
            // A missing behavior setting compares as a null content on that side.
            return JsonUtility.SerializingCompare(a.BehaviorSetting?.GetContent(), b.BehaviorSetting?.GetContent());
        }
    }
}
