/*
 * Defines the serializable snapshot of a card layout: database defaults, card-common settings, and
 * a detail part holding item groups and ungrouped items. The internal constructor builds the
 * snapshot from live objects by calling each one's GetContent. The detail part turns stored
 * integer field values back into FieldId through an IdCreator for a given table. It also collects
 * the visible field ids, taking grouped items first and then the ungrouped ones.
 */
using CommonData;
using DataStructure;
using DataStructure.Permissions;
using DataStructure.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UiSupporting.DataGrid;

namespace Main.Card.Item
{
    public class CardRootRecordContent
    {
        public DbDefaultPropertyContent DbDefault { get; set; }
        public CardCommonPropertyContent CardCommon { get; set; }
        public CardRootRecordDetailContent Detail { get; set; }

        public CardRootRecordContent() { }

        /// <summary>
        /// Groups and items may be null and then stay null in Detail. Both property objects must be
        /// non-null.
        /// </summary>
        internal CardRootRecordContent(
            ViewTable viewTable,
            DbDefaultProperty dbDefaultProperty,
            CardCommonProperty cardCommonProperty,
            IEnumerable<CardItemGroup> cardItemGroups,
            ICollection<ICardItem> cardItems)
        {
            DbDefault = dbDefaultProperty.GetContent();
            CardCommon = cardCommonProperty.GetContent();
            Detail = new CardRootRecordDetailContent
            {
                CardItemGroups = GetCardItemGroupContents(cardItemGroups),
                CardItems = GetCardItemContents(cardItems),
            };

            // HiddenFields is filled only for fixed placement in database-definition order. Its
            // non-null value is what later marks that mode through IsDbDefinitionOrder.
            if (cardItems != null && cardCommonProperty.PlacementType == ItemPlacementType.Fix && cardCommonProperty.PlacementOrder == ItemPlacementOrder.DbDefinition)
            {
                // Starts from every field of the root band and removes each field that has an
                // item. Example: band fields {1, 2, 3} with items for 1 and 3 leave HiddenFields =
                // [2].
                var set = new HashSet<FieldId>(viewTable.RootViewBand.Band.FieldIds);
                // OfType keeps only CardItem instances, which carry a Field; other ICardItem kinds
                // do not affect the set.
                foreach (var cardItem in cardItems.OfType<CardItem>())
                {
                    set.Remove(cardItem.Field.Id);
                }
                Detail.HiddenFields = set.Select(id => id.Value).ToArray();
            }
        }

        private static CardItemGroupContent[] GetCardItemGroupContents(IEnumerable<CardItemGroup> cardItemGroups)
        {
            if (cardItemGroups == null)
            {
                return null;
            }
            return cardItemGroups.Select(g => g.GetContent()).ToArray();
        }

        private static CardItemContent[] GetCardItemContents(IEnumerable<ICardItem> cardItems)
        {
            if (cardItems == null)
            {
                return null;
            }
            return cardItems.Select(i => i.GetContent()).ToArray();
        }
    }

    public class CardRootRecordDetailContent
    {
        public CardItemGroupContent[] CardItemGroups { get; set; }
        public CardItemContent[] CardItems { get; set; }

        public int[] HiddenFields { get; set; }

        /// <summary>
        /// True whenever HiddenFields holds an array, even an empty one.
        /// </summary>
        public bool IsDbDefinitionOrder => HiddenFields != null;

        /// <summary>
        /// Returns null rather than an empty array when no list was stored.
        /// </summary>
        public FieldId[] GetHiddenFieldIds(ITable table)
        {
            if (HiddenFields == null)
            {
                return null;
            }
            var idCreator = new IdCreator(table.Db);
            return HiddenFields.Select(fieldValue => idCreator.GetFieldId(table, fieldValue)).ToArray();
        }

        public Dictionary<int, FieldCardItemContent> GetFieldCardItemContentDictionary()
        {
            if (CardItems == null)
            {
                return null;
            }

            // Keyed by the stored field value. If two items share a field, the later one replaces
            // the earlier one.
            var dictionary = new Dictionary<int, FieldCardItemContent>();
            foreach (var content in CardItems)
            {
                if (content.Type == CardItemType.Field)
                {
                    var c1 = content.FieldCardItem;
                    dictionary[c1.Field] = c1;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Items inside groups are added before ungrouped items. Fields that the permissions hide
        /// for this table are left out, and duplicates are kept.
        /// </summary>
        public IList<FieldId> GetFieldIds(ITable table, DbPermissionsHolder dbPermissions)
        {
            var list = new List<FieldId>();

            var idCreator = new IdCreator(table.Db);

            if (CardItemGroups != null)
            {
                foreach (var group in this.CardItemGroups)
                {
                    GetFieldIds(list, group.CardItems, table, dbPermissions, idCreator);
                }
            }

            GetFieldIds(list, this.CardItems, table, dbPermissions, idCreator);

            return list;
        }

        /// <summary>
        /// Null arrays are skipped. Only Field-type contents add ids; space and separator items are
        /// ignored.
        /// </summary>
        private static void GetFieldIds(IList<FieldId> list, CardItemContent[] cardItemContents, ITable table, DbPermissionsHolder dbPermissions, IdCreator idCreator)
        {
            if (cardItemContents == null)
            {
                return;
            }
            foreach (var content in cardItemContents)
            {
                if (content.Type == CardItemType.Field)
                {
                    var c1 = content.FieldCardItem;
                    var id = idCreator.GetFieldId(table, c1.Field);
                    if (dbPermissions.IsFieldVisible(table.Id, id))
                    {
                        list.Add(id);
                    }
                }
            }
        }
    }

    public class CardItemGroupContent
    {
        public string Title { get; set; }
        public CardItemGroupPropertyContent Property { get; set; }
        public CardItemContent[] CardItems { get; set; }
    }

    public class CardItemContent
    {
        public CardItemType Type { get; set; }
        public FieldCardItemContent FieldCardItem { get; set; }
        public SpaceCardItemPropertyContent SpaceProperty { get; set; }
        public SeparatorCardItemPropertyContent SeparatorProperty { get; set; }
    }

    public class FieldCardItemContent
    {
        public int Field { get; set; }
        public CardItemPropertyContent Property { get; set; }
        public double EditorWidth { get; set; }

        public FieldId GetFieldId(ITable table)
        {
            return new IdCreator(table.Db).GetFieldId(table, this.Field);
        }
    }
}
