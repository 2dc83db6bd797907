/*
 * Holds the editable settings of one card item group and converts them to and from
 * CardItemGroupPropertyContent. The constructor accepts null content and then falls back to
 * defaults: Flow placement and a column-count request of -1 run through the setter's adjustment.
 * Column-width data comes from the GetInstance factories, and grid column definitions are wrapped
 * one by one. Position is copied in both directions so the live object and its content never share
 * a GroupPosition.
 */
using System.Linq;
using DataStructure.Permissions;
using UiSupporting.Managers;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;

namespace Main.Card.Item
{
    /// <summary>
    /// カードグループを編集するプロパティ情報を内包します．
    /// </summary>
    internal class CardItemGroupProperty : ICardGroupInheritedProperties, ICardItemInheritedProperties, IItemPlacementProperty
    {
        public GroupPosition Position { get; set; }
        public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
        public CardElementMargin ItemGapMargin { get; set; }
        public CardElementMargin ItemEdgeMargin { get; set; }
        public CardElementMargin GroupGapMargin { get; set; }
        public ItemPlacementType PlacementType { get; set; }

        private int _logicalColumnCountRequest;

        public int LogicalColumnCountRequest
        {
            get => _logicalColumnCountRequest;
            // Every assignment, the constructor's included, goes through
            // CardCommonProperty.AdjustLogicalColumnCount.
            set => _logicalColumnCountRequest = CardCommonProperty.AdjustLogicalColumnCount(value);
        }

        public LabelColumnWidthData LabelColumnWidthData { get; set; }
        public EditorColumnWidthData EditorColumnWidthData { get; set; }
        /// <summary>
        /// Created once in the constructor and only filled, never replaced; GetContent maps it back
        /// to an array.
        /// </summary>
        public GridColumnDefinitions GridColumnDefinitions { get; }

        public CardItemGroupProperty(CardItemGroupPropertyContent content)
        {
            // Copied so that later edits to Position do not change the content object.
            Position = content?.Position?.Copy();
            LabelHorizontalAlignment = content?.LabelHorizontalAlignment;
            ItemGapMargin = content?.ItemGapMargin;
            ItemEdgeMargin = content?.ItemEdgeMargin;
            GroupGapMargin = content?.GroupGapMargin;
            PlacementType = content?.PlacementType ?? ItemPlacementType.Flow;
            LogicalColumnCountRequest = content?.LogicalColumnCountRequest ?? -1;
            LabelColumnWidthData = LabelColumnWidthData.GetInstance(content?.LabelColumnWidthData);
            EditorColumnWidthData = EditorColumnWidthData.GetInstance(content?.EditorColumnWidthData);

            GridColumnDefinitions = new GridColumnDefinitions();
            // A null list leaves the collection empty, and GetContent then produces an empty array
            // rather than null.
            if (content?.GridColumnDefinitions != null)
            {
                foreach (var definition in content.GridColumnDefinitions)
                {
                    GridColumnDefinitions.Add(new GridColumnDefinition(definition));
                }
            }
        }

        /// <summary>
        /// Builds a fresh content object. Position is copied again, and width data that is null
        /// stays null.
        /// </summary>
        public CardItemGroupPropertyContent GetContent() => new CardItemGroupPropertyContent
        {
            Position = Position?.Copy(),
            LabelHorizontalAlignment = LabelHorizontalAlignment,
            ItemGapMargin = ItemGapMargin,
            ItemEdgeMargin = ItemEdgeMargin,
            GroupGapMargin = GroupGapMargin,
            PlacementType = PlacementType,
            LogicalColumnCountRequest = LogicalColumnCountRequest,
            LabelColumnWidthData = LabelColumnWidthData?.GetContent(),
            EditorColumnWidthData = EditorColumnWidthData?.GetContent(),
            GridColumnDefinitions = GridColumnDefinitions.Select(d => d.GetContent()).ToArray()
        };
    }
}
