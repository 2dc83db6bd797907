/*
 * Defines the placement vocabulary for card items: array orientation, placement order, placement
 * conditions and flow versus fixed placement, plus the ILayoutProperty contract for an item's
 * logical location, spans and condition.
 */
using System.Xml.Serialization;
using CommonData;
using DataStructure;

namespace Main.Card.Item
{
    public enum ArrayOrientation
    {
        Horizontal,
        Vertical,
    }

    public enum ItemPlacementOrder
    {
        [Name("DB定義順")] DbDefinition,
        [Name("カスタム")] Custom,
    }
    public enum ItemPlacementCondition
    {
        [Name("なし")] None,
        [Name("一番左に配置 (改行してから配置)")] Left,
        [Name("一番右に配置 (配置したら改行)")] Right,
        [Name("左項目と連結 (左項目の後で折り返さない)")] Join
    }

    public enum ItemPlacementType
    {
        [Name("位置流動")] Flow,
        [Name("位置固定")] Fix,
    }

    public interface ILayoutProperty
    {
        Location LogicalLocation { get; set; }
        int ColumnSpan { get; set; }
        /// <summary>
        /// Tells whether ColumnSpan may be changed for this item; RowSpan has its own matching
        /// flag.
        /// </summary>
        bool IsColumnSpanVariable { get; }
        int RowSpan { get; set; }
        bool IsRowSpanVariable { get; }
        ItemPlacementCondition PlacementCondition { get; set; }
    }
}
