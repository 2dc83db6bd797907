using UtilitiesLib.Collections;

namespace Main.Card.Item
{
    /// <summary>
    /// Width settings of one logical column of a group's grid. A null setting is inherited from the
    /// group, the card and the database default, in that order.
    /// </summary>
    public partial class GridColumnDefinition
    {
        public LabelColumnWidthData LabelColumnWidthData { get; set; }
        public EditorColumnWidthData EditorColumnWidthData { get; set; }

        public GridColumnDefinition()
        {
        }

        public GridColumnDefinition(GridColumnDefinitionContent content)
        {
            LabelColumnWidthData = LabelColumnWidthData.GetInstance(content?.LabelColumnWidthData);
            EditorColumnWidthData = EditorColumnWidthData.GetInstance(content?.EditorColumnWidthData);
        }

        public GridColumnDefinitionContent GetContent()
        {
            return new GridColumnDefinitionContent
            {
                LabelColumnWidthData = LabelColumnWidthData?.GetContent(),
                EditorColumnWidthData = EditorColumnWidthData?.GetContent(),
            };
        }
    }

    /// <summary>
    /// Column definitions of a grid; reading past the end adds empty (fully inherited) definitions.
    /// </summary>
    public class GridColumnDefinitions : FlexibleList<GridColumnDefinition>
    {
        public GridColumnDefinitions() : base(() => new GridColumnDefinition())
        {
        }
    }

    /// <summary>
    /// Saved form of <see cref="GridColumnDefinition"/>.
    /// </summary>
    public class GridColumnDefinitionContent
    {
        public LabelColumnWidthDataContent LabelColumnWidthData { get; set; }
        public EditorColumnWidthDataContent EditorColumnWidthData { get; set; }
    }
}
