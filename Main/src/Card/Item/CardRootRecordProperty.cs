/*
 * Holds the live database-default and card-common properties together with the detail content of a
 * card layout. Compare treats two nulls as equal and a single null as unequal. Otherwise it
 * compares the three parts in turn by serialized content and stops at the first difference. The
 * width getters accept a null property and fall back from card-common to database default to the
 * type's Default.
 */
namespace Main.Card.Item
{
    internal class CardRootRecordProperty
    {
        public DbDefaultProperty DbDefault { get; set; }
        public CardCommonProperty CardCommon { get; set; }

        public CardRootRecordDetailContent Detail { get; set; }

        public static bool Compare(CardRootRecordProperty a, CardRootRecordProperty b)
        {
            if (a == null && b == null)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (UtilitiesLib.Basic.JsonUtility.SerializingCompare(a.DbDefault?.GetContent(), b.DbDefault?.GetContent()))
            {
                if (UtilitiesLib.Basic.JsonUtility.SerializingCompare(a.CardCommon?.GetContent(), b.CardCommon?.GetContent()))
                {
                    return UtilitiesLib.Basic.JsonUtility.SerializingCompare(a.Detail, b.Detail);
                }
            }
            return false;
        }

        public static LabelColumnWidthData GetLabelColumnWidthData(CardRootRecordProperty property)
        {
            // The database default's getter already falls back to Default. The final fallback
            // therefore matters only when the property itself or its DbDefault is null.
            return property?.CardCommon?.LabelColumnWidthData ?? property?.DbDefault?.LabelColumnWidthData ?? LabelColumnWidthData.Default;
        }

        public static EditorColumnWidthData GetEditorColumnWidthData(CardRootRecordProperty property)
        {
            return property?.CardCommon?.EditorColumnWidthData ?? property?.DbDefault?.EditorColumnWidthData ?? EditorColumnWidthData.Default;
        }
    }
}
