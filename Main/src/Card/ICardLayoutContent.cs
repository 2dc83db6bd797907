/*
 * Describes a card window's saved layout as one read-only snapshot: window placement, pane layout,
 * item layout, child and reference table layouts keyed by long IDs, layouter and pane alignment,
 * plus saved zoom and root size.
 */
using System.Collections.Generic;
using System.Windows;
using Main.Card.Item.Layouter;
using Main.Card.LayoutManagement;
using Main.LayoutKeeping;

namespace Main.Card
{
    public interface ICardLayoutContent
    {
        int LayoutVersion { get; }
        WindowLayoutContent Window { get; }
        string PanesLayout { get; }
        CardItemsLayoutContent ItemsLayout { get; }
        Dictionary<long, CardTableLayoutContent> ChildTableLayout { get; }
        Dictionary<long, CardTableLayoutContent> RefTableLayout { get; }
        int SavedZoom { get; }
        Size SavedRootSize { get; }
        CardItemLayouterContent Layouter { get; }
        CardPanesAlignContent PanesAlign { get; }
    }
}
