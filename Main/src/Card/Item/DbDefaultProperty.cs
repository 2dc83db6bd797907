/*
 * Stores the database-level defaults that close the inheritance chain for card layout settings.
 * Each setting is kept in a nullable backing field. Every getter substitutes a fixed fallback when
 * its field is unset. GetContent writes the raw backing fields, so unset settings stay null in
 * saved content instead of being saved as their fallbacks. DbDefaultPropertyText formats the
 * current effective values, fallbacks included, as display strings.
 */
using CommonData;
using System.Collections.Generic;
using UiSupporting;

namespace Main.Card.Item
{
    internal class DbDefaultProperty :
        IDbDefaultInheritedProperties,
        ICardCommonInheritedProperties,
        ICardGroupInheritedProperties,
        ICardItemInheritedProperties,
        ILabelAlignmentProperty,
        IInheritableCardProperty,
        IItemGapMarginProperty,
        ILabelColumnWidthProperty,
        IEditorColumnWidthProperty,
        IItemEdgeMarginProperty,
        IGroupGapMarginProperty,
        IGroupEdgeMarginProperty
    {
        private ItemHorizontalAlignment? _labelHorizontalAlignment;
        private LabelColumnWidthData _labelColumnWidthData;
        private EditorColumnWidthData _editorColumnWidthData;
        private CardElementMargin _itemGapMargin;
        private CardElementMargin _itemEdgeMargin;
        private CardElementMargin _groupGapMargin;
        private CardElementMargin _groupEdgeMargin;

        public ItemHorizontalAlignment? LabelHorizontalAlignment
        {
            // Returns the enum's zero value when unset, so the nullable result always has a value.
            get { return _labelHorizontalAlignment.GetValueOrDefault(); }
            set { _labelHorizontalAlignment = value; }
        }

        public LabelColumnWidthData LabelColumnWidthData
        {
            get { return _labelColumnWidthData ?? Item.LabelColumnWidthData.Default; }
            set { _labelColumnWidthData = value; }
        }

        public EditorColumnWidthData EditorColumnWidthData
        {
            get { return _editorColumnWidthData ?? Item.EditorColumnWidthData.Default; }
            set { _editorColumnWidthData = value; }
        }

        public CardElementMargin ItemGapMargin
        {
            // The item margins fall back to Get(0), and the group margins below fall back to
            // Get(1).
            get { return _itemGapMargin ?? CardElementMargin.Get(0); }
            set { _itemGapMargin = value; }
        }

        public CardElementMargin ItemEdgeMargin
        {
            get { return _itemEdgeMargin ?? CardElementMargin.Get(0); }
            set { _itemEdgeMargin = value; }
        }

        public CardElementMargin GroupGapMargin
        {
            get { return _groupGapMargin ?? CardElementMargin.Get(1); }
            set { _groupGapMargin = value; }
        }

        public CardElementMargin GroupEdgeMargin
        {
            get { return _groupEdgeMargin ?? CardElementMargin.Get(1); }
            set { _groupEdgeMargin = value; }
        }

        public DbDefaultProperty(DbDefaultPropertyContent content)
        {
            // A null content leaves every field unset, so every getter returns its fallback.
            if (content == null)
            {
                return;
            }
            _labelHorizontalAlignment = content.LabelHorizontalAlignment;
            _labelColumnWidthData = Item.LabelColumnWidthData.GetInstance(content.LabelColumnWidthData);
            _editorColumnWidthData = Item.EditorColumnWidthData.GetInstance(content.EditorColumnWidthData);
            _itemGapMargin = content.ItemGapMargin;
            _itemEdgeMargin = content.ItemEdgeMargin;
            _groupGapMargin = content.GroupGapMargin;
            _groupEdgeMargin = content.GroupEdgeMargin;
        }

        public DbDefaultPropertyContent GetContent()
        {
            // The null-conditional calls keep unset width settings null in the content, matching
            // how the constructor reads them back.
            return new DbDefaultPropertyContent
            {
                LabelHorizontalAlignment = _labelHorizontalAlignment,
                LabelColumnWidthData = _labelColumnWidthData?.GetContent(),
                EditorColumnWidthData = _editorColumnWidthData?.GetContent(),
                ItemGapMargin = _itemGapMargin,
                ItemEdgeMargin = _itemEdgeMargin,
                GroupGapMargin = _groupGapMargin,
                GroupEdgeMargin = _groupEdgeMargin,
            };
        }
    }

    /// <summary>
    /// Serialized form of DbDefaultProperty. A null member means the setting was not set, and the
    /// fallback applies once it is loaded.
    /// </summary>
    public class DbDefaultPropertyContent
    {
        public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }
        public LabelColumnWidthDataContent LabelColumnWidthData { get; set; }
        public EditorColumnWidthDataContent EditorColumnWidthData { get; set; }
        public CardElementMargin ItemGapMargin { get; set; }
        public CardElementMargin ItemEdgeMargin { get; set; }
        public CardElementMargin GroupGapMargin { get; set; }
        public CardElementMargin GroupEdgeMargin { get; set; }
    }

    internal class DbDefaultPropertyText
    {
        private readonly DbDefaultProperty _property;

        /// <summary>
        /// Each text is computed at access time from the getter, so it shows the fallback when the
        /// setting is unset.
        /// </summary>
        public string LabelHorizontalAlignment { get { return GetName(_property.LabelHorizontalAlignment); } }
        public string LabelColumnWidthData { get { return PropertyText.GetLabelColumnWidth(_property.LabelColumnWidthData); } }
        public string EditorColumnWidthData { get { return PropertyText.GetEditorColumnWidth(_property.EditorColumnWidthData); } }
        public string ItemGapMargin { get { return PropertyText.GetMargin(_property.ItemGapMargin, true); } }
        public string ItemEdgeMargin { get { return PropertyText.GetMargin(_property.ItemEdgeMargin, false); } }
        public string GroupGapMargin { get { return PropertyText.GetMargin(_property.GroupGapMargin, true); } }
        public string GroupEdgeMargin { get { return PropertyText.GetMargin(_property.GroupEdgeMargin, false); } }

        public DbDefaultPropertyText(DbDefaultProperty property)
        {
            _property = property;
        }

        private static string GetName(System.Enum value)
        {
            if (value == null)
            {
                return null;
            }
            return NameAttribute.GetName(value);
        }
    }
}
