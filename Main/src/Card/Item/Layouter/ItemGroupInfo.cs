/*
 * Pairs a card item group with its logical column count and ItemTable, and gets the group's bounds
 * relative to a base panel.
 */
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace Main.Card.Item.Layouter {
  internal class ItemGroupInfo {
    [NotNull]
    public CardItemGroup ItemGroup { get; }

    /// <summary>LogicalColumnCount を設定するときは ItemTable も設定すること。</summary>
    public int LogicalColumnCount { get; set; }

    public ItemTable ItemTable { get; set; }

    public ItemGroupInfo(CardItemGroup itemGroup) {
      ItemGroup = itemGroup;
    }

    public Rect GetRect(Panel basePanel) {
      return CardItemLayouter.GetCardItemGroupRect(basePanel, ItemGroup);
    }
  }
}
