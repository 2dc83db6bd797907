namespace Main.Card.Item
{
    /// <summary>
    /// Resolution of a column's widths through the card's inheritance chain.
    /// </summary>
    public partial class GridColumnDefinition
    {
        internal LabelColumnWidthData GetLabelColumnWidthData(CardItemGroup itemGroup, CardItemManager manager)
        {
            return GetLabelColumnWidthData(this, itemGroup, manager, true);
        }

        internal EditorColumnWidthData GetEditorColumnWidthData(CardItemGroup itemGroup, CardItemManager manager)
        {
            return GetEditorColumnWidthData(this, itemGroup, manager, true);
        }

        /// <summary>
        /// The definition's own value when set, otherwise the value inherited by the group (a null
        /// group starts at the card level).
        /// </summary>
        internal static LabelColumnWidthData GetLabelColumnWidthData(GridColumnDefinition definition, CardItemGroup itemGroup, CardItemManager manager, bool useCardCommon)
        {
            return definition?.LabelColumnWidthData
                   ?? CardElementExtensions.FindProperty<LabelColumnWidthData, ILabelColumnWidthProperty>(
                       itemGroup, manager, useCardCommon, prop => prop.LabelColumnWidthData);
        }

        internal static EditorColumnWidthData GetEditorColumnWidthData(GridColumnDefinition definition, CardItemGroup itemGroup, CardItemManager manager, bool useCardCommon)
        {
            return definition?.EditorColumnWidthData
                   ?? CardElementExtensions.FindProperty<EditorColumnWidthData, IEditorColumnWidthProperty>(
                       itemGroup, manager, useCardCommon, prop => prop.EditorColumnWidthData);
        }
    }
}
