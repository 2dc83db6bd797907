/*
 * Data classes hold a card's saved layout: window, panes, item minimum heights, root size,
 * layouter and per-table layouts. Child table layouts are keyed by band id. Referenced table
 * layouts are keyed by a table id and field id packed into one long. The static helpers read these
 * dictionaries from any ICardLayoutContent and return null when the content, the dictionary or the
 * key is missing.
 */
using System.Collections.Generic;
using System.Windows;
using DataStructure;
using DataStructure.Keys;
using Main.LayoutKeeping;
using Main.Card.Item.Layouter;
using Main.Card.LayoutManagement;

namespace Main.Card
{
    public class CardLayoutContent : ICardLayoutContent
    {
        public int LayoutVersion { get; set; }
        public int SavedZoom { get; set; } = 100;

        public WindowLayoutContent Window { get; set; }
        public string PanesLayout { get; set; }
        public CardItemsLayoutContent ItemsLayout { get; set; }
        public Dictionary<long, CardTableLayoutContent> ChildTableLayout { get; set; }
        public Dictionary<long, CardTableLayoutContent> RefTableLayout { get; set; }
        public Size SavedRootSize { get; set; }
        public CardItemLayouterContent Layouter { get; set; }
        /// <summary>
        /// This type carries no pane alignment, so the interface member always yields null here.
        /// </summary>
        public CardPanesAlignContent PanesAlign => null;

        public static CardTableLayoutContent GetChildTableLayout(ICardLayoutContent content, BandId bandId)
        {
            if (content?.ChildTableLayout == null)
            {
                return null;
            }
            
            // On a miss, TryGetValue leaves tableLayout null, so an unknown band and an absent
            // dictionary both return null.
            content.ChildTableLayout.TryGetValue(bandId.Value, out var tableLayout);
            return tableLayout;
        }

        public static long GetRefTableKey(TableId tableId, FieldId fieldId)
        {
            // The table id fills the upper 32 bits and the field id the lower bits: table 3 and
            // field 5 give 3 × 4294967296 + 5 = 12884901893.
            return ((long)tableId.Value << 32) | fieldId.Value;
        }

        public static CardTableLayoutContent GetRefTableLayout(ICardLayoutContent content, TableIdAndFieldId tableIdAndFieldId)
        {
            if (content?.RefTableLayout == null)
            {
                return null;
            }

            // The key is built with GetRefTableKey, so entries stored in RefTableLayout must use
            // the same packing to be found.
            var key = GetRefTableKey(tableIdAndFieldId.TableId, tableIdAndFieldId.FieldId);
            content.RefTableLayout.TryGetValue(key, out var tableLayout);
            return tableLayout;
        }
    }

    public class CardItemsLayoutContent
    {
        public Dictionary<int, CardItemLayoutContent> LayoutDic { get; set; }
    }

    public class CardItemLayoutContent
    {
        public double MinHeight { get; set; }
    }

    public class CardTableLayoutContent : TableLayoutBaseContent
    {
        public static readonly bool? HasFieldOrder;
    }

    internal class DiffSize
    {
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Gives "width,height", for example "12,3.5".
        /// </summary>
        public override string ToString()
        {
            return $"{Width},{Height}";
        }
    }
}
